/*
 * One contact-list category header. Kind, Title and ShowCount are fixed at creation. The toolkit
 * generates notifying Count, ShowBadge and IsExpanded properties from the private fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PigeonChat.Models;

public partial class ContactCategoryItem : ObservableObject
{
    public ContactCategoryKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public bool ShowCount { get; init; } = true;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _showBadge;

    [ObservableProperty]
    private bool _isExpanded;
}
