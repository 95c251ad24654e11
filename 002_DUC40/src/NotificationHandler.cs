/*
 * Queues tray balloon messages and shows them one at a time on a thread-pool worker.
 * AddNotification appends to a locked list and signals an auto-reset event. A one-shot thread-pool
 * wait on that event runs NotificationCycle, which drains the queue: it has the form's thread show
 * each balloon, waits for the Shown event, then waits until a close, a click, a newer message with
 * the same tag, or Stop sets NotificationComplete. On leaving, the cycle re-registers the wait.
 * Start must run before the other calls; all state is static and shared between the form's thread,
 * callers and the worker.
 */
namespace DUC40 {
    using System;
    using System.Collections.Generic;

    using System.Threading;
    using System.Windows.Forms;

    using System.Drawing;

    using ducapi;
    using ducapi.Win32;


    public static class NotificationHandler {
        #region Fields

        /// <summary>
        /// Auto-reset, so each firing of the registered wait consumes the signal; a Set made while
        /// a cycle runs stays signalled and fires the next registration at once.
        /// </summary>
        private static AutoResetEvent NotificationAvailableEvent;
        /// <summary>
        /// Set when the balloon on screen should end; the worker blocks on it after the balloon is
        /// shown.
        /// </summary>
        private static ManualResetEvent NotificationComplete;
        /// <summary>
        /// Starts signalled so Stop does not wait when no cycle has run; a cycle resets it on entry
        /// and sets it on exit.
        /// </summary>
        private static ManualResetEvent NotificationThreadExitEvent;
        /// <summary>
        /// Set by the BalloonTipShown handler and reset before each balloon is requested.
        /// </summary>
        private static ManualResetEvent NotificationShownEvent;

        /// <summary>
        /// Created with executeOnlyOnce true, so each registration runs one cycle and a new one is
        /// needed after it.
        /// </summary>
        private static RegisteredWaitHandle NotificationWaitHandle;
        private static NotifyIcon MainNotifyIcon;

        private static bool Started = false;


        private static List<Notification> NotificationQueue;

        private static DUC40Form MainForm;

        /// <summary>
        /// The balloon currently on screen, read by AddNotification to end it early and by the
        /// click handler to route the click; null between balloons.
        /// </summary>
        private static Notification CurrentNotification;

        #endregion
        #region Types

        /// <summary>
        /// Parameterless delegate type, so anonymous methods can be passed to Control.Invoke.
        /// </summary>
        public delegate void AnonymousDelegate();

        #endregion
        #region Gateway

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException outside the try; a second
        /// call while started does nothing, and other exceptions are logged.
        /// </summary>
        public static void Start(NotifyIcon ni ,DUC40Form form) {
            if(ni == null) {
                throw new ArgumentNullException("ni");
            }
            if(form == null) {
                throw new ArgumentNullException("form");
            }
            try {
                if(!Started) {
                    NotificationQueue = new List<Notification>();
                    NotificationAvailableEvent = new AutoResetEvent(false);
                    NotificationComplete = new ManualResetEvent(false);
                    NotificationThreadExitEvent = new ManualResetEvent(true);
                    NotificationShownEvent = new ManualResetEvent(true);
                    
                    MainForm = form;
                    MainNotifyIcon = ni;

                    MainNotifyIcon.BalloonTipClosed += new EventHandler(MainNotifyIcon_BalloonTipClosed);
                    MainNotifyIcon.BalloonTipClicked += new EventHandler(MainNotifyIcon_BalloonTipClicked);
                    MainNotifyIcon.BalloonTipShown += new EventHandler(MainNotifyIcon_BalloonTipShown);
    
                    Started = true;
                    // Started must already be true here, because RegisterWaitWithThreadPool
                    // returns early otherwise.
                    RegisterWaitWithThreadPool();
                }
           } catch(Exception e) {
                Logging.Add(e);
            }
        }
        public static void Stop() {
            List<Notification> origQueue = null;
            int n = 0;
            try {
                if(Started) {
                    // Clearing Started ends the worker loop, the wait for Shown and the tray
                    // handlers; setting NotificationComplete releases a worker blocked on a shown
                    // balloon.
                    Started = false;
                    NotificationComplete.Set();

                    // Wait max 5 seconds for thread to stop
                    while(++n < 100) {
                        // Up to 99 passes of a 1 ms wait plus a 50 ms sleep, about 5 seconds.
                        // DoEvents pumps messages on the calling thread, so if Stop runs on the
                        // form's thread a worker blocked in MainForm.Invoke can still finish.
                        if(NotificationThreadExitEvent.WaitOne(1, true)) {
                            break;
                        }
                        Thread.Sleep(50);
                        Application.DoEvents();
                    }

                    // Remove all Notifications
                    lock(NotificationQueue) {
                        // Disposes from a copy, then empties the list; the null queue is not
                        // touched again because AddNotification and the worker first check
                        // Started.
                        origQueue = new List<Notification>(NotificationQueue);
                        foreach(Notification n1 in origQueue) {
                            n1.Dispose();
                        }
                        NotificationQueue.Clear();
                        NotificationQueue = null;
                    }

                    // Free resources
                    UnregisterWaitWithThreadPool();
                    // The registration is released before the event it waits on is closed.
                    NotificationAvailableEvent.Close();
                    NotificationComplete.Close();
                    NotificationThreadExitEvent.Close();
                    NotificationShownEvent.Close();

                    NotificationAvailableEvent = null;
                    NotificationComplete = null;
                    NotificationThreadExitEvent = null;
                    NotificationShownEvent = null;

                    // Removal works with new delegate instances because delegates to the same
                    // static method compare equal.
                    MainNotifyIcon.BalloonTipClosed -= new EventHandler(MainNotifyIcon_BalloonTipClosed);
                    MainNotifyIcon.BalloonTipClicked -= new EventHandler(MainNotifyIcon_BalloonTipClicked);
                    MainNotifyIcon.BalloonTipShown -= new EventHandler(MainNotifyIcon_BalloonTipShown);

                    MainNotifyIcon = null;
                }
            } catch(Exception e) {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Does nothing unless started. A non-null tag replaces older queued messages with an equal
        /// tag and ends the shown one if its tag matches.
        /// </summary>
        public static void AddNotification(string titleText, string tipText, ToolTipIcon icon, int timeMs, object tag, EventHandler notificationClicked) {
            if(!Started) return;
            Notification current = null;
            try {
                Logging.Add(string.Format("NotificationHandler.AddNotification: {0}", tipText));

                // Read before the lock and used afterwards to decide whether the balloon on screen
                // must end.
                current = CurrentNotification;
                lock(NotificationQueue) {
                    // If the incoming notification has the same tag as an old one, delete the old one
                    if(tag != null) {
                        // Iterates a copy because removing from the list being enumerated would
                        // throw.
                        List<Notification> origQueue = new List<Notification>(NotificationQueue);
                        foreach(Notification n in origQueue) {
                            // Matching uses the tag's Equals. For example, if A with tag 5 is
                            // queued and B with tag 5 arrives, A is removed and disposed and only
                            // B remains.
                            if(tag.Equals(n.Tag)) {
                                Logging.Add(string.Format("NotificationHandler.AddNotification: Removing 'old' notification: {0}", n.Title));
                                NotificationQueue.Remove(n);
                                n.Dispose();
                            }
                        }
                    }
                    NotificationQueue.Add(new Notification(titleText, tipText, timeMs, icon, tag, notificationClicked));
                }
                // If the current notification has the tag as the new incoming one, hide the active notification
                if(tag != null && current != null && tag.Equals(current.Tag)) {
                    Logging.Add("NotificationHandler.AddNotification: Active notification will be killed - because incoming notification is more recent");
                    // The worker then hides the current balloon and moves on to the newer message.
                    NotificationComplete.Set();
                }
                // If a cycle is already running, the signal stays pending until the next
                // registration.
                NotificationAvailableEvent.Set();
            } catch(Exception e) {
                Logging.Add(e);
            }
        }
        #endregion // Gateway
        #region Notication code

        private static void NotificationCycle(object state, bool timedOut) {
            Notification notification = null;
            bool balloonShown = false;
            try {
                Logging.Add("NotificationHandler.NotificationCycle: Starting...");
                // Tells Stop that a cycle is in progress.
                NotificationThreadExitEvent.Reset();
                // Releases the registration that just fired; a new one is made in the finally
                // block.
                UnregisterWaitWithThreadPool();
                while(Started && NotificationQueue.Count > 0) {
                    // A balloon is shown only when no screensaver runs and the last user input is
                    // under 20 seconds old. With input 30 seconds ago, the queue is left unchanged
                    // and the check repeats after 1 s.
                    if(!User32.IsScreenSaverRunning && DateTime.Now.Subtract(User32.LastUserActionTime).TotalSeconds < 20) {
                        lock(NotificationQueue) {
                            // First in, first out.
                            notification = NotificationQueue[0];
                            NotificationQueue.RemoveAt(0);
                        }
                        balloonShown = false;

                        // Runs on the form's thread and skips a notification that was disposed
                        // after being dequeued.
                        AnonymousDelegate showBalloonTip = delegate() {
                            try {
                                if(!notification.AlreadyDisposed) {
                                    MainNotifyIcon.Visible = true;
                                    MainNotifyIcon.ShowBalloonTip(notification.Timeout, notification.Title, notification.Tip, notification.Icon);
                                }
                            } catch(Exception e) {
                                Logging.Add(e);
                            }
                        };
                        // Toggling visibility takes the balloon off the screen.
                        AnonymousDelegate hideBalloonTip = delegate() {
                            try {
                                MainNotifyIcon.Visible = false;
                                MainNotifyIcon.Visible = true;
                            } catch(Exception e) {
                                Logging.Add(e);
                            }
                        };

                        // Both events are reset before the show request, so signals from the
                        // previous balloon are not taken for this one.
                        NotificationShownEvent.Reset();
                        NotificationComplete.Reset();

                        // Icon.ShowBalloonTip (and resultingly BalloonTipClosed+BalloonTipShown) must be called from the
                        // same thread, that originally spawned the icon
                        MainForm.Invoke(showBalloonTip);

                        // Wait until the balloontip is shown or the handler is stopped
                        while(true) {
                            // Polls with a 1 ms wait and a 50 ms sleep; the loop leaves only on
                            // Shown or Stop.
                            if(NotificationShownEvent.WaitOne(1, false)) {
                                balloonShown = true;
                                break;
                            } else if(!Started) {
                                break;
                            }
                            Thread.Sleep(50);
                            Application.DoEvents();
                        }

                        if(balloonShown && Started) {
                            // Published only once the balloon is on screen, so a replacement or
                            // click acts on what the user sees.
                            CurrentNotification = notification;
                            // Waits with no time limit until a close, a click, a replacement or
                            // Stop.
                            if(!NotificationComplete.WaitOne(Timeout.Infinite, false)) {
                                Logging.Add("NotificationHandler.NotificationCycle: Notifcation failed to compled");
                            }
                            // Hide the balloon tip by toggling the icon's visibility
                            MainForm.Invoke(hideBalloonTip);
                        } else {
                            Logging.Add("NotificationHandler.NotificationCycle: Notification wasn't displayed.");
                        }
                        CurrentNotification = null;
                        notification.Dispose();
                        if(Started) {
                            // Leaves a one-second gap between consecutive balloons.
                            Thread.Sleep(1000);
                        }
                    } else {
                        Logging.Add("NotificationHandler.NotificationCycle: Skipping notification, because a screensaver is active");
                        Thread.Sleep(1000);
                    }
                }
            } catch(Exception e) {
                Logging.Add(e.Message);
            } finally {
                Logging.Add("NotificationHandler.NotificationCycle: Stopping...");
                // Signals Stop that the worker has left. It is set before re-registering, since a
                // message added during this cycle starts the next cycle at once, and that cycle's
                // reset must not be overwritten.
                NotificationThreadExitEvent.Set();
                RegisterWaitWithThreadPool();
            }
        }

        #endregion
        #region System Tray events

        private static void UnregisterWaitWithThreadPool() {
            try {
                // Releases the registration, fired by this cycle or still pending at Stop, before a
                // new registration replaces it or Stop closes the event it waits on.
                if(NotificationWaitHandle != null) NotificationWaitHandle.Unregister(null);
            } catch(Exception e) {
                Logging.Add(e);
            }
        }
        /// <summary>
        /// Does nothing after Stop, so a cycle that ends after Stop leaves no registration behind.
        /// </summary>
        private static void RegisterWaitWithThreadPool() {
            if(!Started) return;
            try {
                NotificationWaitHandle = ThreadPool.RegisterWaitForSingleObject(NotificationAvailableEvent, NotificationCycle, null, Timeout.Infinite, true);
            } catch(Exception e) {
                Logging.Add(e);
            }
        }


        /// <summary>
        /// Raised on the form's thread; it ends the worker's wait for the balloon to appear.
        /// </summary>
        private static void MainNotifyIcon_BalloonTipShown(object sender, EventArgs e) {
            if(!Started) return;
            try {
                Logging.Add("MainNotifyIcon_BalloonTipShown");
                NotificationShownEvent.Set();
            } catch(Exception ex) {
                Logging.Add(ex);
            }
        }
        /// <summary>
        /// Ends the worker's wait on the balloon shown now.
        /// </summary>
        private static void MainNotifyIcon_BalloonTipClosed(object sender, EventArgs e) {
            if(!Started) return;
            try {
                Logging.Add("MainNotifyIcon_BalloonTipClosed");
                NotificationComplete.Set();
            } catch(Exception ex) {
                Logging.Add(ex);
            }
        }
        private static void MainNotifyIcon_BalloonTipClicked(object sender, EventArgs e) {
            if(!Started) return;
            // Read before the wait is ended, because the worker clears CurrentNotification once
            // NotificationComplete is set.
            Notification currentNoti = CurrentNotification;
            try {
                Logging.Add("MainNotifyIcon_BalloonTipClicked");
                NotificationComplete.Set();
                // Brings the form up before the callback runs; both calls run on the form's
                // thread, and exceptions are logged.
                MainForm.ShowAndRemoveFromSystemTray();
                if(currentNoti != null) currentNoti.NotificationClicked();
            } catch(Exception ex) {
                Logging.Add(ex);
            }
        }
        #endregion // System Tray events

    }
}
