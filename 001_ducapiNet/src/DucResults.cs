/*
 * Defines the result codes and callback types for the client's asynchronous register, settings and
 * update requests; each update yields a DucUpdateResult pairing a host or group name with its
 * code.
 */
namespace ducapi
{
    using System.Collections.Generic;

    /// <summary>
    /// The codes that ducupdate.php answers with, one "host:code" line per host or group.
    /// </summary>
    public enum UpdateResult
    {
        /// <summary>
        /// The explicit numbers are the codes read after the colon in each reply line.
        /// </summary>
        ResultGoodFenvaVo = 0,
        ResultGoodIPNotChanged = 1,
        ResultGoodCurrentlyUpdating = 2,
        ResultGroupUnchanged = 3,
        ResultACodeDoesntExist = 4,
        ResultDisabled = 5,
        ResultBadAuth = 6,
        ResultClientStatusDisabled = 7,
        ResultTooManyUpdates = 8,
        ResultUnknownResult = 9,
        /// <summary>
        /// DucClientInfo.UpdateAsync produces this code locally, with a null host name, when no IP
        /// address could be found.
        /// </summary>
        ResultUpdaterNotresolved = 10,
    }

    public enum RegisterResult
    {
        Success,
        InvalidUserNameOrPassword,
        Banned,
        TimedOut,
        ValidationFailed,
        /// <summary>
        /// OnClientRegistered reports this after a successful registration in place of Success; the
        /// callback itself still gets Success.
        /// </summary>
        RegisteredWithUpdate,
    }

    public enum SettingsResult
    {
        Success,
        Failed,
        BadPassword,
        AccountDisabled,
    }

    public delegate void RegisterCallbackDelegate(RegisterResult result);

    public delegate void SettingsCallbackDelegate(SettingsResult result, object state);

    public delegate void UpdateCallbackDelegate(List<DucUpdateResult> results);

    public class DucUpdateResult
    {
        public DucUpdateResult(string hostName, UpdateResult resultCode)
        {
            HostName = hostName;
            ResultCode = resultCode;
        }

        public string HostName { get; private set; }

        public UpdateResult ResultCode { get; private set; }
    }
}
