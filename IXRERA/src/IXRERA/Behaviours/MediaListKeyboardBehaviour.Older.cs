/*
 * Behaviour that turns Ctrl+A on the attached element into selecting every item of the
 * BinItemModel held in its DataContext.
 */
using System.Windows.Interactivity;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using IXRERA.TempClasses;
using IXRERAViewModel;

namespace IXRERA.Behaviours
{
    public class MediaListKeyboardBehaviour : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // PreviewKeyDown tunnels, so the key reaches this handler before child controls such
            // as the list can act on it.
            AssociatedObject.PreviewKeyDown += AssociatedObject_KeyDown;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewKeyDown -= AssociatedObject_KeyDown;
            base.OnDetaching();
        }

        void AssociatedObject_KeyDown(object sender, KeyEventArgs args)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+A does not match. The event is
            // not marked handled, so the key still travels on.
            if (Keyboard.Modifiers == ModifierKeys.Control && args.Key == Key.A)
            {
                // The DataContext must be a BinItemModel, because this direct cast throws
                // InvalidCastException for any other type.
                BinItemModel binItem = (BinItemModel) this.AssociatedObject.DataContext;
                binItem.SelectAll(true);
            }
        }
    }
}
