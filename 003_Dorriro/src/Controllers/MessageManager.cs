/*
 * Builds the user's notification feed from the project service and keeps it in a bindable list.
 * Initialize signs in and fetches a first batch, and SetFriends, which must come after it, turns
 * that batch into the displayed list. Refresh later fetches new items and puts them at the top.
 * Both paths link each notification to a remote project from the app by project ID, then pass it
 * through Format. Format keeps only invites addressed to the current user and rejections of
 * projects the user owns, and sets their message, picture and buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;

using DorriRo_SDK;

namespace Dorriro.Controllers
{
    public class MessageManager
    {
        /// <summary>
        /// Bound list the UI shows, newest first; ProjectManager also removes items from it when a
        /// project is declined.
        /// </summary>
        public BindingList<Notification> Notifications
        {
            get { return notifications; }
        }

        private BindingList<Notification> notifications = new BindingList<Notification>();

        /// <summary>
        /// Friend list given by SetFriends; Format looks senders up here by full name, so
        /// SetFriends must run before any Refresh.
        /// </summary>
        private List<RemoteUser> friends = null;

        private ProjectAPI api = null;
        /// <summary>
        /// First batch fetched at sign-in and held until SetFriends formats it.
        /// </summary>
        private List<Notification> initNotifications = null;

        private App app
        {
            get { return (App)Application.Current; }
        }

        public MessageManager()
        {
        }

        public void Initialize(string userName, string password)
        {
            api = new ProjectAPI(userName, password);
            // The returned batch waits here, because the friend list Format needs is not known
            // yet.
            initNotifications = api.GetNotifications(false);
        }

        public bool Refresh()
        {
            bool ret;
            try
            {
                // Any exception here or below, such as a missing friend list or sign-in, is traced
                // and turns into a false result.
                List<Notification> list = api.GetNotifications(true);
                if (list.Count > 0)
                {
                    // Remote projects are reloaded first so that notifications about newly shared
                    // projects can be matched by SetRemoteProjects.
                    app.LoadRemoteProjects();
                    app.SortProjectsByDate();

                    SetRemoteProjects(list);

                    // reformat
                    list = Format(list);
                    // Format returns newest first; reversing and then inserting each item at index
                    // 0 keeps that order on top. For example, [C, B, A] becomes [A, B, C], and the
                    // inserts leave C, B, A above the older entries.
                    list.Reverse();

                    if (list.Count > 0)
                    {
                        foreach (Notification noti in list)
                        {
                            // Notifications with no matching project are left out here, though
                            // SetFriends keeps them.
                            if (noti.RemoteProject != null)
                            {
                                Notifications.Insert(0, noti);
                            }
                        }
                        ret = true;
                    }
                    else
                    {
                        // Every fetched item was filtered out by Format, so nothing new is shown.
                        ret = false;
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.ToString());
            }

            return false;
        }

        private void SetRemoteProjects(List<Notification> notifications)
        {
            // Each match is by ProjectID against the app's current remote projects; an unmatched
            // notification gets a null project and is only traced.
            foreach (Notification noti in notifications)
            {
                RemoteProject rp = app.RemoteProjects.Where(rem => rem.ProjectID == noti.ProjectID).FirstOrDefault();
                noti.RemoteProject = rp;
                if (noti.RemoteProject == null)
                {
                    Trace.WriteLine("Error! RemoteProject not found: " + noti.ProjectID);
                }
            }
        }
        
        public void SetFriends(List<RemoteUser> friends)
        {
            this.friends = friends;
            // The list is rebuilt from the first batch on each call, so calling it again replaces
            // any items Refresh added.
            notifications.Clear();

            if (initNotifications == null)
            {
                initNotifications = new List<Notification>();
            }

            SetRemoteProjects(initNotifications);

            List<Notification> list = Format(initNotifications);
            foreach (Notification noti in list)
            {
                notifications.Add(noti);
            }
        }

        /// <summary>
        /// Any action other than "invite" or "reject" is dropped, and the kept items come back
        /// sorted by Time, newest first.
        /// </summary>
        private List<Notification> Format(List<Notification> notifications)
        {
            List<Notification> list = new List<Notification>();

            foreach (Notification noti in notifications)
            {
                // An invite is kept only if Data holds the current user name, compared without
                // case, and the sender is a known friend.
                if (noti.Action == "invite")
                {
                    if (noti.Data.ToLower() == Account.Instance.UserName.ToLower())
                    {
                        noti.Message = string.Format("{0} invites you to read.", noti.FromUser, noti.ProjectName);
                        RemoteUser user = friends.Where(f => f.Fullname == noti.FromUser).FirstOrDefault();
                        if (user != null)
                        {
                            noti.ImageProfile = user.ImageProfile;
                            list.Add(noti);

                            noti.OpenButtonVisibility = Visibility.Visible;
                            if (noti.RemoteProject != null && !noti.RemoteProject.IsDownloaded)
                            {
                                // Decline is offered only while the invited project is known and
                                // not yet downloaded.
                                noti.DeclineButtonVisibility = Visibility.Visible;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Friend not found: " + noti.FromUser);
                        }
                    }
                }
                else if (noti.Action == "reject")
                {
                    if (noti.RemoteProject != null && noti.RemoteProject.Owner.ToLower() == Account.Instance.UserName.ToLower())
                    {
                        noti.Message = string.Format("{0} declined to join project.", noti.FromUser, noti.ProjectName);
                        RemoteUser user = friends.Where(f => f.Fullname == noti.FromUser).FirstOrDefault();
                        if (user != null)
                        {
                            noti.ImageProfile = user.ImageProfile;
                        }
                        // A rejection is kept even when the sender is not a friend; only the
                        // picture is skipped.
                        list.Add(noti);
                    }
                }
            }

            // Reverse after a stable OrderBy gives descending time; items with equal times end up
            // in reverse of their input order.
            list = list.OrderBy(x => x.Time).Reverse().ToList();

            return list;
        }
    }
}
