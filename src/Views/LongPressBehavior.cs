using System.Windows.Input;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    /// <summary>
    /// Runs Command when the view it is attached to is long-pressed. The platform reports the
    /// press by calling RaiseLongPress on the behavior found in the view's Behaviors.
    /// </summary>
    public class LongPressBehavior : Behavior<View>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(LongPressBehavior));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public void RaiseLongPress()
        {
            if (Command != null && Command.CanExecute(null))
            {
                Command.Execute(null);
            }
        }
    }
}
