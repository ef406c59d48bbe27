// Stand-in for DevExpress.Xpf.Editors and DevExpress.Xpf.Grid.LookUp (DevExpress WPF), which NuGet does
// not serve here: an editable pick list with incremental filtering, single or multiple selection, and
// the events the program handles.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Data.Filtering;
using DevExpress.Xpf.Editors;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid.LookUp")]

namespace DevExpress.Xpf.Editors
{
    public class SubstituteDisplayFilterEventArgs : EventArgs
    {
        public string DisplayText { get; set; }
        public CriteriaOperator DisplayFilter { get; set; }
        public bool Handled { get; set; }
    }

    public class ClosePopupEventArgs : EventArgs
    {
    }
}

namespace DevExpress.Xpf.Grid.LookUp
{
    /// <summary>
    /// Set as StyleSettings, it lets the user tick several items; EditValue then holds their values.
    /// </summary>
    public class MultiSelectLookUpEditStyleSettings
    {
    }

    /// <summary>
    /// A text box over a drop-down list of ItemsSource, showing DisplayMember and giving values from
    /// ValueMember. Typing filters the list when IncrementalFiltering is on.
    /// </summary>
    public class LookUpEdit : ContentControl
    {
        public static readonly RoutedEvent SelectedIndexChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedIndexChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LookUpEdit));

        private readonly TextBox textBox = new TextBox();
        private readonly ListBox listBox = new ListBox();
        private readonly Popup popup;
        private IEnumerable itemsSource;
        private List<object> values = new List<object>();
        private bool updating;

        public LookUpEdit()
        {
            popup = new Popup { Child = listBox, PlacementTarget = textBox, StaysOpen = false, MaxHeight = 300 };
            var grid = new System.Windows.Controls.Grid();
            grid.Children.Add(textBox);
            grid.Children.Add(popup);
            this.Content = grid;

            textBox.TextChanged += (s, e) => { if (!updating && ImmediatePopup) ShowList(); };
            textBox.PreviewMouseLeftButtonUp += (s, e) => ShowList();
            listBox.SelectionChanged += ListBox_SelectionChanged;
            popup.Closed += (s, e) => PopupClosed?.Invoke(this, new ClosePopupEventArgs());
        }

        public event RoutedEventHandler SelectedIndexChanged
        {
            add { AddHandler(SelectedIndexChangedEvent, value); }
            remove { RemoveHandler(SelectedIndexChangedEvent, value); }
        }

        public event EventHandler<SubstituteDisplayFilterEventArgs> SubstituteDisplayFilter;
        public event EventHandler<ClosePopupEventArgs> PopupClosed;

        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }
        public bool IncrementalFiltering { get; set; }
        public bool ImmediatePopup { get; set; }
        public object StyleSettings { get; set; }
        /// <summary>
        /// In this stub SelectedItem can only be read from outside. In DevExpress LookUpEdit it can
        /// also be set to pick an item.
        /// </summary>
        public object SelectedItem { get; private set; }

        private bool IsMultiSelect => StyleSettings is MultiSelectLookUpEditStyleSettings;

        /// <summary>
        /// ItemsSource is a plain property in this stub, so WPF refuses a Binding on it from XAML,
        /// unlike DevExpress LookUpEdit, where it is a dependency property that can be bound;
        /// DisplayMember and ValueMember are plain properties here too.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                ShowItems(value);
            }
        }

        /// <summary>
        /// Setting it empty also drops the pick, without raising SelectedIndexChanged.
        /// </summary>
        public string Text
        {
            get { return textBox.Text; }
            set
            {
                SetText(value);
                if (string.IsNullOrEmpty(value))
                {
                    updating = true;
                    listBox.UnselectAll();
                    updating = false;
                    SelectedItem = null;
                    values.Clear();
                }
            }
        }

        /// <summary>
        /// The picked item's value; with multiple selection, the values of every ticked item.
        /// </summary>
        public object EditValue
        {
            get { return IsMultiSelect ? values.ToList() : values.FirstOrDefault(); }
            // With single selection, this stub only stores the value; the text box, SelectedItem
            // and the list's pick stay as they were. DevExpress LookUpEdit instead shows the
            // display text of the item whose ValueMember matches the value.
            set
            {
                values = value is IEnumerable list && !(value is string) ? list.Cast<object>().ToList() : new List<object> { value };
                if (IsMultiSelect)
                {
                    SetText(string.Join(", ", values));
                }
                ShowItems(listBox.ItemsSource);
            }
        }

        /// <summary>
        /// Opens the list, filtered by the typed text when IncrementalFiltering is on. A handled
        /// SubstituteDisplayFilter decides the filter; else items whose DisplayMember holds the text show.
        /// </summary>
        private void ShowList()
        {
            if (itemsSource == null)
            {
                return;
            }
            var items = itemsSource.Cast<object>();
            if (IncrementalFiltering && !string.IsNullOrEmpty(textBox.Text))
            {
                var defaultFilter = CriteriaOperator.Parse($"Contains({DisplayMember},?)", textBox.Text);
                var args = new SubstituteDisplayFilterEventArgs { DisplayText = textBox.Text, DisplayFilter = defaultFilter };
                SubstituteDisplayFilter?.Invoke(this, args);
                var filter = args.Handled ? args.DisplayFilter : defaultFilter;
                items = items.Where(item => filter == null || filter.Fit(item));
            }
            ShowItems(items.ToList());
            popup.IsOpen = true;
        }

        /// <summary>
        /// Fills the list and marks the items whose values are held, without counting that as a pick.
        /// </summary>
        private void ShowItems(IEnumerable items)
        {
            updating = true;
            listBox.SelectionMode = IsMultiSelect ? SelectionMode.Multiple : SelectionMode.Single;
            if (IsMultiSelect && listBox.ItemTemplate == null)
            {
                var check = new FrameworkElementFactory(typeof(CheckBox));
                check.SetValue(UIElement.IsHitTestVisibleProperty, false);
                check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
                });
                check.SetBinding(ContentControl.ContentProperty, new Binding(DisplayMember));
                listBox.ItemTemplate = new DataTemplate { VisualTree = check };
            }
            else if (!IsMultiSelect)
            {
                listBox.DisplayMemberPath = DisplayMember;
            }
            listBox.ItemsSource = items;
            if (IsMultiSelect && items != null)
            {
                foreach (var item in items.Cast<object>().Where(i => values.Contains(ValueOf(i))))
                {
                    listBox.SelectedItems.Add(item);
                }
            }
            updating = false;
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updating)
            {
                return;
            }
            if (IsMultiSelect)
            {
                values.RemoveAll(v => e.RemovedItems.Cast<object>().Any(i => Equals(ValueOf(i), v)));
                values.AddRange(e.AddedItems.Cast<object>().Select(ValueOf).Where(v => !values.Contains(v)));
                SetText(string.Join(", ", values));
            }
            else
            {
                if (listBox.SelectedItem == null)
                {
                    return;
                }
                SelectedItem = listBox.SelectedItem;
                values = new List<object> { ValueOf(SelectedItem) };
                SetText(Convert.ToString(Member(SelectedItem, DisplayMember)));
                popup.IsOpen = false;
            }
            RaiseEvent(new RoutedEventArgs(SelectedIndexChangedEvent, this));
        }

        private void SetText(string text)
        {
            updating = true;
            textBox.Text = text;
            updating = false;
        }

        private object ValueOf(object item)
        {
            return Member(item, ValueMember);
        }

        private static object Member(object item, string name)
        {
            return string.IsNullOrEmpty(name) ? item : item?.GetType().GetProperty(name)?.GetValue(item);
        }
    }
}
