/*
 * Filters the application's friends by search text. Setting SearchText rebuilds FilteredMembers in
 * place, so anything bound to that same BindingList sees the update. Empty text lists every
 * friend.
 */
using System;

using System.ComponentModel;

using DorriRo_SDK;

namespace Dorriro.ViewModels
{
    class ActorDialogViewModel
    {
        public String SearchText
        {
            set
            {
                searchText = value; 
                UpdateFilteredMembers();
            }
            get
            {
                return searchText;
            }
        }

        public BindingList<RemoteUser> FilteredMembers
        {
            get
            {
                return filteredMembers;
            }
        }

        private String searchText = "";
        private BindingList<RemoteUser> filteredMembers = new BindingList<RemoteUser>();

        public void UpdateFilteredMembers()
        {
            Dorriro.App app = System.Windows.Application.Current as Dorriro.App;
            // The list is cleared and refilled rather than replaced, so existing bindings stay
            // valid.
            filteredMembers.Clear();
            if (searchText != "")
            {
                // For example, "jo sm" becomes the terms "jo" and "sm". For "John Smith", each
                // term is the start of some word of the name, so count reaches 2 and the user is
                // included. A double space makes an empty term, which matches any word.
                String[] searchTerms = searchText.ToLower().Split(' ');
                foreach (RemoteUser user in app.Friends)
                {
                    int count = 0;

                    String[] fullname = user.Fullname.ToLower().Split(' ');

                    foreach (String searchTerm in searchTerms)
                    {
                        foreach (String fullnameString in fullname)
                        {
                            if (fullnameString.StartsWith(searchTerm))
                            {
                                count++;
                                // The break counts each search term at most once, so count can
                                // equal the number of terms only if every term matched.
                                break;
                            }
                        }
                    }

                    // All terms must match, each against any word of the full name and in any
                    // order.
                    if (count == searchTerms.Length)
                    {
                        filteredMembers.Add(user);
                    }
                }
            }
            else
            {
                foreach (RemoteUser user in app.Friends)
                {
                    filteredMembers.Add(user);
                }
            }
        }
    }
}
