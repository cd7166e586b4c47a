// Stand-in for the Telerik UI for Xamarin package (RadListView): a list that realises one row per item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls
{
    /// <summary>
    /// Rows are built from ItemTemplate (a ViewCell's View or a View) with the item as
    /// BindingContext, and rebuilt whenever ItemsSource changes. Tapping a row selects it and
    /// raises ItemTapped; the platform head drives pull-to-refresh and swipes through the Raise
    /// methods.
    /// </summary>
    public class RadListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadListView), null,
            propertyChanged: (b, o, n) => ((RadListView)b).OnItemsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(RadListView), null,
            propertyChanged: (b, o, n) => ((RadListView)b).Realise());

        public static readonly BindableProperty ItemSwipeContentTemplateProperty = BindableProperty.Create(nameof(ItemSwipeContentTemplate), typeof(DataTemplate), typeof(RadListView), null);

        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(RadListView), false);

        private readonly StackLayout _rows = new StackLayout { Spacing = 0 };
        private readonly ActivityIndicator _refreshIndicator = new ActivityIndicator { IsVisible = false };
        private readonly List<(object Item, StackLayout Row)> _realised = new List<(object, StackLayout)>();
        private View _swipeView;

        public RadListView()
        {
            SelectedItems.CollectionChanged += (s, e) =>
            {
                PaintRows();
                SelectionChanged?.Invoke(this, e);
            };
            Content = new ScrollView { Content = new StackLayout { Spacing = 0, Children = { _refreshIndicator, _rows } } };
        }

        public event EventHandler<ItemTapEventArgs> ItemTapped;
        public event EventHandler<ItemSwipeStartingEventArgs> ItemSwipeStarting;
        public event EventHandler<ItemSwipeCompletedEventArgs> ItemSwipeCompleted;
        public event EventHandler<PullToRefreshRequestedEventArgs> RefreshRequested;
        public event NotifyCollectionChangedEventHandler SelectionChanged;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>A DataTemplate or DataTemplateSelector giving a ViewCell or a View.</summary>
        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        /// <summary>Shown beside a row while it is swiped, with the item as BindingContext.</summary>
        public DataTemplate ItemSwipeContentTemplate
        {
            get => (DataTemplate)GetValue(ItemSwipeContentTemplateProperty);
            set => SetValue(ItemSwipeContentTemplateProperty, value);
        }

        public bool IsPullToRefreshEnabled
        {
            get => (bool)GetValue(IsPullToRefreshEnabledProperty);
            set => SetValue(IsPullToRefreshEnabledProperty, value);
        }

        public ListViewItemStyle ItemStyle { get; set; } = new ListViewItemStyle();
        public ListViewItemStyle SelectedItemStyle { get; set; } = new ListViewItemStyle();
        public ListViewItemStyle PressedItemStyle { get; set; } = new ListViewItemStyle();

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;

        /// <summary>Raises RefreshRequested and shows the refresh indicator until EndRefresh.</summary>
        public void RaiseRefreshRequested()
        {
            if (!IsPullToRefreshEnabled || !IsEnabled) return;
            _refreshIndicator.IsVisible = _refreshIndicator.IsRunning = true;
            RefreshRequested?.Invoke(this, new PullToRefreshRequestedEventArgs());
        }

        /// <summary>
        /// The animate argument is ignored and the indicator just hides, whereas Telerik animates
        /// the end of the refresh when it is true.
        /// </summary>
        public void EndRefresh(bool animate)
        {
            _refreshIndicator.IsVisible = _refreshIndicator.IsRunning = false;
        }

        /// <summary>
        /// Raises ItemSwipeStarting; unless a handler cancels, opens the item's swipe content and
        /// raises ItemSwipeCompleted. Only one row is open at a time.
        /// </summary>
        public void RaiseItemSwipe(object item)
        {
            var row = _realised.FirstOrDefault(r => Equals(r.Item, item)).Row;
            if (row == null || !IsEnabled) return;
            var starting = new ItemSwipeStartingEventArgs(item);
            ItemSwipeStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            EndItemSwipe(false);
            if (ItemSwipeContentTemplate?.CreateContent() is View swipe)
            {
                swipe.BindingContext = item;
                row.Children.Insert(0, _swipeView = swipe);
            }
            ItemSwipeCompleted?.Invoke(this, new ItemSwipeCompletedEventArgs());
        }

        public void EndItemSwipe(bool animate)
        {
            (_swipeView?.Parent as StackLayout)?.Children.Remove(_swipeView);
            _swipeView = null;
        }

        private void OnItemsSourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null) oldSource.CollectionChanged -= OnItemsChanged;
            if (newSource != null) newSource.CollectionChanged += OnItemsChanged;
            Realise();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Device.IsInvokeRequired) Device.BeginInvokeOnMainThread(Realise);
            else Realise();
        }

        /// <summary>
        /// This stub builds a row for every item and rebuilds them all on each collection change,
        /// closing any open swipe; Telerik's RadListView virtualizes and creates rows only for the
        /// items in view.
        /// </summary>
        private void Realise()
        {
            EndItemSwipe(false);
            _rows.Children.Clear();
            _realised.Clear();
            foreach (var item in ItemsSource ?? Enumerable.Empty<object>())
            {
                var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
                var content = template?.CreateContent();
                var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                view.HorizontalOptions = LayoutOptions.FillAndExpand;
                var row = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Children = { view }, BindingContext = item };
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => OnRowTapped(item)) });
                _rows.Children.Add(row);
                _realised.Add((item, row));
            }
            PaintRows();
        }

        private void OnRowTapped(object item)
        {
            if (!IsEnabled) return;
            if (SelectionMode == SelectionMode.Single && !(SelectedItems.Count == 1 && Equals(SelectedItems[0], item)))
            {
                SelectedItems.Clear();
                SelectedItems.Add(item);
            }
            else if (SelectionMode == SelectionMode.Multiple && !SelectedItems.Contains(item))
            {
                SelectedItems.Add(item);
            }
            ItemTapped?.Invoke(this, new ItemTapEventArgs(item));
        }

        private void PaintRows()
        {
            foreach (var (item, row) in _realised)
                row.BackgroundColor = (SelectedItems.Contains(item) ? SelectedItemStyle : ItemStyle)?.BackgroundColor ?? Color.Default;
        }
    }
}

namespace Telerik.XamarinForms.DataControls.ListView
{
    public class ListViewItemStyle
    {
        public Color BackgroundColor { get; set; } = Color.Default;

        public Color BorderColor { get; set; } = Color.Default;
    }

    public class ItemTapEventArgs : EventArgs
    {
        public ItemTapEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; }
    }

    public class ItemSwipeStartingEventArgs : EventArgs
    {
        public ItemSwipeStartingEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; }

        public bool Cancel { get; set; }
    }

    public class ItemSwipeCompletedEventArgs : EventArgs
    {
    }

    public class PullToRefreshRequestedEventArgs : EventArgs
    {
    }
}
