// Stand-in for DevExpress.Xpf.Docking and DevExpress.Xpf.Layout.Core (DevExpress WPF), which NuGet does
// not serve here: a dock manager whose root group shows its panels side by side, a controller that adds,
// docks, inserts and removes panels, and the layout saved and restored as XML. A panel is dragged onto
// another by an element that shows the SizeAll cursor (a meter's header); it docks beside that panel, on
// the nearest side, unless ShowingDockHints hides that side. Centre (tabbed) docking and the outer
// guides do not exist here, so hiding them changes nothing.
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;
using DevExpress.Xpf.Docking.Base;
using DevExpress.Xpf.Layout.Core;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/docking", "DevExpress.Xpf.Docking")]

namespace DevExpress.Xpf.Layout.Core
{
    public enum DockType
    {
        Left,
        Top,
        Right,
        Bottom
    }
}

namespace DevExpress.Xpf.Docking.Base
{
    public enum DockHint
    {
        Center,
        SideLeft,
        SideTop,
        SideRight,
        SideBottom
    }

    public enum DockGuide
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public class ShowingDockHintsEventArgs : EventArgs
    {
        private readonly HashSet<object> hidden = new HashSet<object>();

        public void Hide(DockHint hint)
        {
            hidden.Add(hint);
        }

        public void Hide(DockGuide guide)
        {
            hidden.Add(guide);
        }

        internal bool IsHidden(object hintOrGuide)
        {
            return hidden.Contains(hintOrGuide);
        }
    }

    public class DockOperationCompletedEventArgs : EventArgs
    {
        public DockOperationCompletedEventArgs(BaseLayoutItem item)
        {
            this.Item = item;
        }

        public BaseLayoutItem Item { get; }
    }
}

namespace DevExpress.Xpf.Docking
{
    public class BaseLayoutItem : ContentControl
    {
        public string Caption { get; set; }

        /// <summary>
        /// The manager that shows this item, found up the visual tree; null while it is not shown.
        /// </summary>
        public DockLayoutManager GetDockLayoutManager()
        {
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null && !(parent is DockLayoutManager))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as DockLayoutManager;
        }
    }

    public class ContentItem : BaseLayoutItem
    {
    }

    public class LayoutPanel : ContentItem
    {
        private Point? dragStart;

        public LayoutPanel()
        {
            this.AllowDrop = true;
        }

        public bool ShowCaption { get; set; } = true;
        public bool AllowFloat { get; set; } = true;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            dragStart = (e.OriginalSource as FrameworkElement)?.Cursor == Cursors.SizeAll ? e.GetPosition(this) : null;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (dragStart is Point start && e.LeftButton == MouseButtonState.Pressed
                && (e.GetPosition(this) - start).Length > SystemParameters.MinimumHorizontalDragDistance)
            {
                dragStart = null;
                DragDrop.DoDragDrop(this, this, DragDropEffects.Move);
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            var dragged = e.Data.GetData(typeof(LayoutPanel)) as LayoutPanel;
            var manager = GetDockLayoutManager();
            if (dragged == null || dragged == this || manager == null)
            {
                return;
            }
            var p = e.GetPosition(this);
            var side = new[]
            {
                (Distance: p.X, Hint: DockHint.SideLeft, Type: DockType.Left),
                (Distance: ActualWidth - p.X, Hint: DockHint.SideRight, Type: DockType.Right),
                (Distance: p.Y, Hint: DockHint.SideTop, Type: DockType.Top),
                (Distance: ActualHeight - p.Y, Hint: DockHint.SideBottom, Type: DockType.Bottom)
            }.OrderBy(s => s.Distance).First();
            var hints = new ShowingDockHintsEventArgs();
            manager.RaiseShowingDockHints(hints);
            if (!hints.IsHidden(side.Hint))
            {
                manager.DockController.Dock(this, dragged, side.Type);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shows its Items side by side.
    /// </summary>
    public class LayoutGroup : BaseLayoutItem
    {
        public LayoutGroup()
        {
            var row = new FrameworkElementFactory(typeof(UniformGrid));
            row.SetValue(UniformGrid.RowsProperty, 1);
            this.Content = new ItemsControl { ItemsSource = Items, ItemsPanel = new ItemsPanelTemplate(row) };
        }

        public ObservableCollection<BaseLayoutItem> Items { get; } = new ObservableCollection<BaseLayoutItem>();
    }

    [ContentProperty("LayoutRoot")]
    public class DockLayoutManager : ContentControl
    {
        public DockLayoutManager()
        {
            this.DockController = new DockController(this);
            this.LayoutRoot = new LayoutGroup();
        }

        public event EventHandler<ShowingDockHintsEventArgs> ShowingDockHints;
        public event EventHandler<DockOperationCompletedEventArgs> DockOperationCompleted;

        public LayoutGroup LayoutRoot
        {
            get { return (LayoutGroup)this.Content; }
            set { this.Content = value; }
        }

        public DockController DockController { get; }

        public BaseLayoutItem ActiveDockItem { get; internal set; }

        /// <summary>
        /// Every group and panel under the root, the root left out.
        /// </summary>
        public BaseLayoutItem[] GetItems()
        {
            return Descendants(LayoutRoot).ToArray();
        }

        /// <summary>
        /// Writes the groups and panels with their Name and Caption as XML.
        /// </summary>
        public void SaveLayoutToStream(Stream stream)
        {
            ToXml(LayoutRoot).Save(stream);
        }

        /// <summary>
        /// Rebuilds the groups and panels that the XML names, as new items without content.
        /// </summary>
        public void RestoreLayoutFromStream(Stream stream)
        {
            this.LayoutRoot = (LayoutGroup)FromXml(XElement.Load(stream));
        }

        internal void RaiseShowingDockHints(ShowingDockHintsEventArgs e)
        {
            ShowingDockHints?.Invoke(this, e);
        }

        internal void RaiseDockOperationCompleted(BaseLayoutItem item)
        {
            DockOperationCompleted?.Invoke(this, new DockOperationCompletedEventArgs(item));
        }

        /// <summary>
        /// The group that holds the item, or null.
        /// </summary>
        internal LayoutGroup GroupOf(BaseLayoutItem item)
        {
            return new[] { LayoutRoot }.Concat(Descendants(LayoutRoot).OfType<LayoutGroup>()).FirstOrDefault(g => g.Items.Contains(item));
        }

        private static IEnumerable<BaseLayoutItem> Descendants(LayoutGroup group)
        {
            return group.Items.SelectMany(i => new[] { i }.Concat(i is LayoutGroup g ? Descendants(g) : Enumerable.Empty<BaseLayoutItem>()));
        }

        private static XElement ToXml(BaseLayoutItem item)
        {
            return new XElement(item is LayoutGroup ? "LayoutGroup" : "LayoutPanel",
                new XAttribute("Name", item.Name ?? ""),
                new XAttribute("Caption", item.Caption ?? ""),
                item is LayoutGroup group ? group.Items.Select(ToXml) : null);
        }

        private static BaseLayoutItem FromXml(XElement element)
        {
            BaseLayoutItem item = element.Name == "LayoutGroup" ? new LayoutGroup() : new LayoutPanel();
            item.Name = (string)element.Attribute("Name") ?? "";
            item.Caption = (string)element.Attribute("Caption");
            if (item is LayoutGroup group)
            {
                foreach (var child in element.Elements())
                {
                    group.Items.Add(FromXml(child));
                }
            }
            return item;
        }
    }

    /// <summary>
    /// Adds panels to the root group and moves items between groups. Docking, inserting and removing
    /// raise the manager's DockOperationCompleted; adding does not.
    /// </summary>
    public class DockController
    {
        private readonly DockLayoutManager manager;

        internal DockController(DockLayoutManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// A new empty panel at the root's start (Left, Top) or end (Right, Bottom).
        /// </summary>
        public LayoutPanel AddPanel(DockType type)
        {
            var panel = new LayoutPanel();
            AddToRoot(panel, type);
            return panel;
        }

        public LayoutGroup AddDocumentGroup(DockType type)
        {
            var group = new LayoutGroup();
            AddToRoot(group, type);
            return group;
        }

        public void RemovePanel(LayoutPanel panel)
        {
            var group = panel == null ? null : manager.GroupOf(panel);
            if (group != null)
            {
                group.Items.Remove(panel);
                manager.RaiseDockOperationCompleted(panel);
            }
        }

        /// <summary>
        /// Moves the item into the group at the index, kept within the group's bounds.
        /// </summary>
        public void Insert(LayoutGroup group, BaseLayoutItem item, int index)
        {
            manager.GroupOf(item)?.Items.Remove(item);
            group.Items.Insert(Math.Clamp(index, 0, group.Items.Count), item);
            manager.ActiveDockItem = item;
            manager.RaiseDockOperationCompleted(item);
        }

        /// <summary>
        /// Moves the item beside the target in the target's group: before it for Left and Top, after it
        /// for Right and Bottom.
        /// </summary>
        public void Dock(BaseLayoutItem target, BaseLayoutItem item, DockType type)
        {
            // Taken out first, so that the target's index is read in the group as it will stand.
            manager.GroupOf(item)?.Items.Remove(item);
            var group = manager.GroupOf(target) ?? manager.LayoutRoot;
            Insert(group, item, group.Items.IndexOf(target) + (IsBefore(type) ? 0 : 1));
        }

        private static bool IsBefore(DockType type)
        {
            return type == DockType.Left || type == DockType.Top;
        }

        private void AddToRoot(BaseLayoutItem item, DockType type)
        {
            manager.LayoutRoot.Items.Insert(IsBefore(type) ? 0 : manager.LayoutRoot.Items.Count, item);
            manager.ActiveDockItem = item;
        }
    }
}
