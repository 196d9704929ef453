/*
 * Shows a modal editor for a page's layout regions as a table, where reading order, type and box
 * can be changed and rows can be moved, added, removed or detected again. The page's regions, or
 * freshly created editable ones if it has none, are copied into an observable list bound to the
 * grid, so edits never reach the page directly. Move, Remove and Save commit any open cell edit
 * before touching the list, and they renumber rows from 1. Save validates the boxes, then puts
 * copies in Result and closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelsaTec.OCR
{
    internal sealed class LayoutEditorDialog : Window
    {
        private readonly OcrPage page;
        private readonly System.Collections.ObjectModel.ObservableCollection<OcrRegion> rows;
        /// <summary>
        /// Set only by Save, to fresh copies of the rows, so the caller gets regions independent of
        /// the grid; it stays null when the dialog is cancelled or closed.
        /// </summary>
        internal IList<OcrRegion> Result { get; private set; }
        private readonly DataGrid grid = new DataGrid();

        internal LayoutEditorDialog(Window owner, OcrPage value)
        {
            page = value;
            Owner = owner;
            Title = L.T("edit_layout");
            Width = 930; Height = 560;
            MinWidth = 760; MinHeight = 470;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = owner.FontFamily; FontSize = 16;
            // A page without regions gets them from CreateEditableRegions; either way each region
            // is cloned, so page.Regions is untouched until the caller applies Result.
            var source = page.Regions != null && page.Regions.Count > 0 ? page.Regions : LayoutAnalyzer.CreateEditableRegions(page);
            rows = new System.Collections.ObjectModel.ObservableCollection<OcrRegion>(source.Select(Clone));
            var root = new Grid { Margin = new Thickness(18) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;
            var help = new TextBlock { Text = L.T("layout_help"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            root.Children.Add(help);
            grid.AutoGenerateColumns = false; grid.CanUserAddRows = false;
            grid.HeadersVisibility = DataGridHeadersVisibility.Column; grid.RowHeight = 38;
            grid.ItemsSource = rows;
            System.Windows.Automation.AutomationProperties.SetName(grid, L.T("layout_regions"));
            grid.Columns.Add(Text("Order", "ReadingOrder", 78));
            // Type is picked from a fixed list of seven names and written back as soon as the
            // selection changes, not when the row is left.
            grid.Columns.Add(new DataGridComboBoxColumn { Header = "Type", SelectedItemBinding = new System.Windows.Data.Binding("Type") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, ItemsSource = new[] { "Text", "Heading", "Header", "Footer", "Table", "Image", "Caption" }, Width = new DataGridLength(135) });
            grid.Columns.Add(Text("X", "X", 110)); grid.Columns.Add(Text("Y", "Y", 110)); grid.Columns.Add(Text("Width", "Width", 120)); grid.Columns.Add(Text("Height", "Height", 120));
            Grid.SetRow(grid, 1);
            root.Children.Add(grid);
            var actions = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new WrapPanel();
            left.Children.Add(B(L.T("move_up"), delegate { Move(-1); }));
            left.Children.Add(B(L.T("move_down"), delegate { Move(1); }));
            left.Children.Add(B(L.T("add_region"), Add));
            left.Children.Add(B(L.T("remove_region"), Remove));
            left.Children.Add(B(L.T("detect_layout"), Detect));
            actions.Children.Add(left);
            var right = new WrapPanel();
            var cancel = B(L.T("cancel"), delegate { DialogResult = false; }); cancel.IsCancel = true;
            var save = B(L.T("save_layout"), Save); save.IsDefault = true;
            right.Children.Add(cancel); right.Children.Add(save);
            Grid.SetColumn(right, 1); actions.Children.Add(right);
            Grid.SetRow(actions, 2); root.Children.Add(actions);
        }

        /// <summary>
        /// ReadingOrder shows as a whole number and coordinates show up to two decimals, so 12.345
        /// appears as 12.35 and 12.5 as 12.5; edits reach the region on each keystroke.
        /// </summary>
        private static DataGridTextColumn Text(string header, string path, double width)
        {
            return new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged, StringFormat = path == "ReadingOrder" ? "0" : "0.##" }, Width = new DataGridLength(width) };
        }
        /// <summary>
        /// Gives each button the same automation name as its visible label, so screen readers
        /// announce the text shown.
        /// </summary>
        private static Button B(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, MinHeight = 40, Padding = new Thickness(13, 5, 13, 5), Margin = new Thickness(0, 0, 8, 0), FontSize = 15 };
            b.Click += click;
            System.Windows.Automation.AutomationProperties.SetName(b, text);
            return b;
        }
        private void Move(int delta)
        {
            // A cell still being edited is committed first; the grid cannot refresh its items during
            // an edit.
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
            // With nothing selected i is -1; moving the first row up gives j = -1, and moving the
            // last row down gives j = rows.Count, and all three cases do nothing.
            int i = grid.SelectedIndex, j = i + delta;
            if (i < 0 || j < 0 || j >= rows.Count) return;
            rows.Move(i, j); Renumber(); grid.SelectedIndex = j;
        }
        private void Add(object sender, RoutedEventArgs e)
        {
            // The new region covers the whole page and takes the next reading order, so with three
            // rows it gets order 4. Math.Max keeps its size at least 1 on a page with zero pixel
            // size, which Save's check for a positive width and height needs.
            rows.Add(new OcrRegion { ReadingOrder = rows.Count + 1, Type = "Text", X = 0, Y = 0, Width = Math.Max(1, page.PixelWidth), Height = Math.Max(1, page.PixelHeight), UserEdited = true });
            grid.SelectedIndex = rows.Count - 1;
        }
        private void Remove(object sender, RoutedEventArgs e)
        {
            // Renumbering closes the gap, so removing row 2 of 4 leaves orders 1, 2, 3. A cell still
            // being edited is committed first, as in Move.
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
            int i = grid.SelectedIndex; if (i < 0) return; rows.RemoveAt(i); Renumber();
        }
        private void Detect(object sender, RoutedEventArgs e)
        {
            // Detecting on a copy of the page without regions makes CreateEditableRegions detect
            // afresh instead of returning the saved regions, and leaves the page itself unchanged
            // if the dialog is later cancelled.
            rows.Clear();
            foreach (var r in LayoutAnalyzer.CreateEditableRegions(new OcrPage { Words = page.Words, PixelWidth = page.PixelWidth, PixelHeight = page.PixelHeight })) rows.Add(r);
        }
        private void Save(object sender, RoutedEventArgs e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Rejects an empty list and any box with a non-positive size, a negative origin or an
            // edge more than one pixel past the page. On a page 1000 pixels wide, X = 10 with
            // Width = 991 ends at 1001 and passes, while Width = 992 fails.
            if (rows.Count == 0 || rows.Any(r => r.Width <= 0 || r.Height <= 0 || r.X < 0 || r.Y < 0 || r.X + r.Width > Math.Max(1, page.PixelWidth) + 1 || r.Y + r.Height > Math.Max(1, page.PixelHeight) + 1))
            { MessageBox.Show(this, L.T("layout_invalid"), Title, MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            Renumber();
            // Every saved region is marked as user-edited, including ones that came unchanged from
            // detection.
            foreach (OcrRegion r in rows) r.UserEdited = true;
            Result = rows.Select(Clone).ToList();
            DialogResult = true;
        }
        private void Renumber()
        {
            // OcrRegion raises no change notifications, so the grid is refreshed by hand to show
            // the new order numbers.
            for (int i = 0; i < rows.Count; i++) rows[i].ReadingOrder = i + 1;
            grid.Items.Refresh();
        }
        /// <summary>
        /// Copies all seven properties; they are values and strings, so the copy shares nothing
        /// that can be changed through the original.
        /// </summary>
        private static OcrRegion Clone(OcrRegion r)
        {
            return new OcrRegion { ReadingOrder = r.ReadingOrder, Type = r.Type, X = r.X, Y = r.Y, Width = r.Width, Height = r.Height, UserEdited = r.UserEdited };
        }
    }
}
