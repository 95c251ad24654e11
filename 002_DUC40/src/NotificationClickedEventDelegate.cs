namespace DUC40
{
	/// <summary>
	/// Delegate for when a user clicks on a notification
	/// </summary>
	/// <param name="notification"></param>
	public delegate void NotificationClickedEventDelegate(Notification notification);
}
