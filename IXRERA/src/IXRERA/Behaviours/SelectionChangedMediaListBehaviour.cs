/*
 * Hooks a handler to the attached ListBox's SelectionChanged event on attach and removes it on
 * detach; the handler body is empty, so selection changes trigger no action here.
 */
namespace IXRERA.Behaviours
{
    using System.Windows.Controls;
    using System.Windows.Interactivity;

    class SelectionChangedMediaListBehaviour : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.SelectionChanged += this.AssociatedObject_SelectionChanged;
        }

        void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        protected override void OnDetaching()
        {
            // Removing the same method group undoes the subscription made in OnAttached.
            this.AssociatedObject.SelectionChanged -= this.AssociatedObject_SelectionChanged;

            base.OnDetaching();
        }
    }
}
