/*
 * Lists the kinds of control a menu row can be drawn as.
 */
namespace BeetleballMenus;

public enum MenuItemKind
{
    Heading = 0,
    Label = 1,
    Button = 2,
    Toggle = 3,
    Text = 4,
    Slider = 5,
    Choice = 6,
}
