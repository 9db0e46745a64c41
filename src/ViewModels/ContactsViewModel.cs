/*
 * Builds the three contact-list categories once, then updates their counts and expansion state on
 * the same item objects. Call Initialize before UpdateCounts or SetExpanded; until then the
 * collection is empty and both do nothing.
 */
using System.Collections.ObjectModel;
using PigeonChat.Localization;
using PigeonChat.Models;

namespace PigeonChat.ViewModels;

/// <summary>联系人列表左侧分类（新朋友 / 群聊 / 朋友）。</summary>
public sealed class ContactsViewModel : ViewModelBase
{
    public ObservableCollection<ContactCategoryItem> Categories { get; } = new();

    public ContactCategoryItem? NewFriendsCategory { get; private set; }

    public ContactCategoryItem? GroupsCategory { get; private set; }

    public ContactCategoryItem? ContactsCategory { get; private set; }

    public void Initialize()
    {
        // Repeated calls do nothing; the categories are created only on the first call.
        if (Categories.Count > 0)
        {
            return;
        }

        // New friends is created with ShowCount off; UpdateCounts turns its badge on when requests
        // are pending.
        NewFriendsCategory = new ContactCategoryItem
        {
            Kind = ContactCategoryKind.NewFriends,
            Title = L10n.S("Contacts_NewFriends"),
            ShowCount = false
        };
        GroupsCategory = new ContactCategoryItem
        {
            Kind = ContactCategoryKind.Groups,
            Title = L10n.S("Tcp_GroupChat")
        };
        ContactsCategory = new ContactCategoryItem
        {
            Kind = ContactCategoryKind.Contacts,
            Title = L10n.S("Contacts_Friends")
        };

        Categories.Add(NewFriendsCategory);
        Categories.Add(GroupsCategory);
        Categories.Add(ContactsCategory);
    }

    public void UpdateCounts(int pendingRequestCount, int groupCount, int friendCount)
    {
        foreach (var category in Categories)
        {
            switch (category.Kind)
            {
                case ContactCategoryKind.NewFriends:
                    category.Count = pendingRequestCount;
                    // Only the new-friends category gets a badge: 3 pending requests sets Count to
                    // 3 and shows the badge, and 0 clears it.
                    category.ShowBadge = pendingRequestCount > 0;
                    break;
                case ContactCategoryKind.Groups:
                    category.Count = groupCount;
                    break;
                case ContactCategoryKind.Contacts:
                    category.Count = friendCount;
                    break;
            }
        }
    }

    public void SetExpanded(ContactCategoryKind? kind)
    {
        foreach (var category in Categories)
        {
            // Null collapses every category; otherwise only the matching kind is expanded, so at
            // most one category is open.
            category.IsExpanded = kind.HasValue && category.Kind == kind.Value;
        }
    }
}
