/*
 * A tappable row control: a tap is ignored while SetEnabled(false) is in effect or within 500 ms
 * of the last accepted tap; otherwise the view is disabled, the panel flashes for 100 ms, Tapped
 * is raised, and IsEnabled is restored in finally. TitleField is a bindable property that
 * OnPropertyChanged copies into the label.
 */
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Utils;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Pages.Interfaces;

namespace QuabeRia.Apps.Common.Views.Contacts
{

  /// <summary>
  /// Botão tipo linha
  /// </summary>
  public partial class ButtonRowView : ButtonRowViewXaml, IEnabledControl
  {
    public static readonly BindableProperty TitleFieldProperty =
      BindableProperty.Create(nameof(TitleField), typeof(string), typeof(ButtonRowView), "", propertyChanged: null);

    public event EventHandler Tapped = null;

    public string TitleField
    {
      get => (string)GetValue(TitleFieldProperty);
      set => SetValue(TitleFieldProperty, value);
    }

    public bool TopBorderVisible
    {
      get => topBorder.IsVisible;
      set => topBorder.IsVisible = value;
    }

    public bool BottomBorderVisible
    {
      get => bottomBorder.IsVisible;
      set => bottomBorder.IsVisible = value;
    }

    public TextAlignment HorizontalTextAlignment
    {
      get => labelBtn.HorizontalTextAlignment;
      set => labelBtn.HorizontalTextAlignment = value;
    }

    /// <summary>
    /// Set at construction, so a tap within 500 ms of creating the view is ignored.
    /// </summary>
    DateTime _lastGestureDT = DateTime.Now;
    /// <summary>
    /// Kept apart from IsEnabled because the tap command toggles IsEnabled itself.
    /// </summary>
    private bool _isEnabledCtrl = true;

    public ButtonRowView()
    {
      InitializeComponent();

      areaBtn.GestureRecognizers.Add(new TapGestureRecognizer
      {
        Command = new Command(async () =>
        {
          try
          {
            if (!_isEnabledCtrl)
              return;

            // Taps at 0 ms and 300 ms: the second is dropped, while one at 600 ms proceeds.
            TimeSpan intervalGesture = DateTime.Now - _lastGestureDT;
            if (intervalGesture.TotalMilliseconds < 500)
              return;

            _lastGestureDT = DateTime.Now;

            this.IsEnabled = false;
            await this.FadePanel(panelCtrl);

            // IsEnabled becomes true again only after Invoke returns.
            Tapped?.Invoke(this, null);
          }
          catch (Exception exCmd)
          {
            Log.Error(exCmd);
          }
          finally
          {
            this.IsEnabled = true;
          }
        })
      });
    }

    protected override void OnPropertyChanged(string propertyName)
    {
      base.OnPropertyChanged(propertyName);

      switch (propertyName)
      {
        case nameof(TitleField):
          labelBtn.Text = TitleField;
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Returns false only for a null panel. The background is set to white afterwards, not back to
    /// its earlier color.
    /// </summary>
    private async Task<bool> FadePanel(VisualElement panel)
    {
      if (panel == null)
        return false;

      try
      {
        panel.BackgroundColor = _Const.APP_BUTTON_FADE_BACK_COLOR;

        await Task.Delay(100);

        panel.BackgroundColor = Color.White;
      }
      catch { }

      return true;
    }

    public void SetEnabled(bool isEnabled)
    {
      _isEnabledCtrl = isEnabled;
      // Disabled text turns gray.
      labelBtn.TextColor = isEnabled ? _Const.APP_DELETE_LINK_COLOR : Color.FromHex("#b9b9b9");
    }

  }
}
