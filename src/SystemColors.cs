/*
 * Shows a dialog listing the model's MEP systems and the colour each is drawn in, and lets the
 * user pick new colours, load them from a shared standard file or save them to it. The external
 * command opens the form over the Revit main window. Only when the form closes through Apply does
 * the command pass the form's rows to SysColors.Apply and show the report it returns. The form
 * keeps the rows from SysColors.Read in _rows, and the grid mirrors that list row for row. A
 * colour the user picks is stored on the row's New, and New is what survives a reload and what
 * Apply receives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SelreRel
{
    /// <summary>Form: a list of the model's MEP systems with the colour each one is drawn in, so you can
    /// recolour them at once — a "Halo - " material for piping and duct systems, a view filter for the
    /// fabrication services.</summary>
    internal class SysColorsForm : System.Windows.Forms.Form
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Autodesk.Revit.DB.View _view;
        private readonly DataGridView _grid = new DataGridView();
        private readonly CheckBox _all = new CheckBox();
        private readonly Label _note = new Label();
        /// <summary>
        /// Set only by the Apply button; Execute needs it together with DialogResult.OK before
        /// changing the model.
        /// </summary>
        public bool ApplyNow;
        /// <summary>
        /// May be null; the Save and Load buttons and the note all check for that.
        /// </summary>
        private readonly string _std = SysColors.StandardPath();
        /// <summary>
        /// The standard-path note, kept so Reload can put it back after showing NoneDrawn.
        /// </summary>
        private readonly string _stdNote;
        private const string NoneDrawn = "No piping, duct or fabrication systems are drawn in this model yet. Tick the box above to see every type.";
        public List<SysRow> Rows { get { return _rows; } }
        /// <summary>
        /// Null until the first Reload in the constructor; Reload treats null as an empty list.
        /// </summary>
        private List<SysRow> _rows;

        public SysColorsForm(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view)
        {
            _doc = doc; _view = view;
            Text = "Brightforge Works · System Colors · " + doc.Title;
            Width = 820; Height = 620; MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;

            Label help = new Label
            {
                Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 0),
                Text = "The MEP systems drawn in this model. Click a colour to change it, then Apply.\n" +
                       "Piping and duct systems get a \"Halo - …\" material and line colour; fabrication services get a view filter.",
            };
            _all.Text = "Show every system type and loaded service (not just what's drawn)";
            _all.Dock = DockStyle.Top; _all.Height = 26; _all.Padding = new Padding(10, 0, 0, 0);
            _all.CheckedChanged += (s, e) => Reload();

            _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false; _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = System.Drawing.SystemColors.Window;
            _grid.Columns.Add("kind", "Type"); _grid.Columns.Add("name", "System");
            _grid.Columns.Add("parts", "Parts drawn"); _grid.Columns.Add("swatch", "Colour"); _grid.Columns.Add("hex", "");
            _grid.Columns[0].FillWeight = 22; _grid.Columns[1].FillWeight = 46;
            _grid.Columns[2].FillWeight = 14; _grid.Columns[3].FillWeight = 12; _grid.Columns[4].FillWeight = 14;
            // Rows are picked by index into _rows, so the grid keeps their order.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // A single click opens the picker only on the swatch or hex cell, while a double-click
            // opens it from any cell; negative RowIndex is the header row.
            _grid.CellClick += (s, e) => { if (e.RowIndex >= 0 && (e.ColumnIndex == 3 || e.ColumnIndex == 4)) Pick(e.RowIndex); };
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Pick(e.RowIndex); };

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            Button apply = new Button { Text = "Apply", Width = 96, Height = 28 };
            Button close = new Button { Text = "Close", Width = 86, Height = 28 };
            // Saving needs only a known path, but loading also needs the file to exist; SaveStd
            // enables Load after the first successful save.
            Button save = new Button { Text = "Save as standard", Width = 136, Height = 28, Enabled = _std != null };
            Button load = new Button { Text = "Use standard colours", Width = 150, Height = 28, Enabled = _std != null && File.Exists(_std) };
            apply.Click += (s, e) => { ApplyNow = true; DialogResult = DialogResult.OK; Close(); };
            close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            save.Click += (s, e) => SaveStd(load);
            load.Click += (s, e) => LoadStd();
            buttons.Controls.AddRange(new System.Windows.Forms.Control[] { apply, close, save, load });
            AcceptButton = apply; CancelButton = close;

            _note.Dock = DockStyle.Bottom; _note.Height = 24; _note.Padding = new Padding(10, 4, 10, 0);
            _note.ForeColor = System.Drawing.SystemColors.GrayText;
            _note.Text = _stdNote = _std != null
                ? "Company standard: OneDrive › Fieldstone Tools › System Colors.json" + (File.Exists(_std) ? "" : " (not saved yet)")
                : "OneDrive › Fieldstone Tools isn't on this PC, so the standard can't be saved or loaded here.";

            // With docking, the last control added is laid out first, so the buttons sit at the
            // very bottom with the note above them, help and the checkbox stack at the top, and
            // the grid fills what is left.
            Controls.Add(_grid); Controls.Add(_all); Controls.Add(help); Controls.Add(_note); Controls.Add(buttons);
            Reload();
        }

        private void Reload()
        {
            // keep anything already picked when redrawing
            Dictionary<string, string> keep = (_rows ?? new List<SysRow>())
                .Where(r => r.New != null).ToDictionary(r => SysColors.Key(r.Kind, r.Name), r => r.New);
            // The checkbox decides whether Read returns every type or only what is drawn.
            _rows = SysColors.Read(_doc, _view, _all.Checked);
            foreach (SysRow r in _rows) { string nw; if (keep.TryGetValue(SysColors.Key(r.Kind, r.Name), out nw)) r.New = nw; }
            _grid.Rows.Clear();
            foreach (SysRow r in _rows) _grid.Rows.Add(r.KindLabel, r.Name, r.Parts, "", "");
            // Runs after all rows are added, because ShowRow reaches _grid.Rows[i] by the same
            // index as _rows[i].
            for (int i = 0; i < _rows.Count; i++) ShowRow(i);
            // This overwrites the standard-path note while the list is empty; it is restored when
            // a later reload finds rows.
            if (_rows.Count == 0) _note.Text = NoneDrawn;
            else if (_note.Text == NoneDrawn) _note.Text = _stdNote;
        }

        private void ShowRow(int i)
        {
            SysRow r = _rows[i];
            DataGridViewRow row = _grid.Rows[i];
            // When Shown is null the swatch is left plain and the hex cell reads "pick…".
            string shown = r.Shown;
            DataGridViewCell swatch = row.Cells[3];
            swatch.Style.BackColor = shown != null ? ColorTranslator.FromHtml(shown) : System.Drawing.SystemColors.Window;
            swatch.Style.SelectionBackColor = swatch.Style.BackColor;
            // The bullet marks a pick that differs from Current; the comparison ignores case, so
            // "#ff8000" against "#FF8000" counts as unchanged.
            row.Cells[4].Value = shown == null ? "pick…"
                : shown.ToUpperInvariant() + (r.New != null && !string.Equals(r.New, r.Current, StringComparison.OrdinalIgnoreCase) ? "  •" : "");
            bool changed = r.New != null && !string.Equals(r.New, r.Current, StringComparison.OrdinalIgnoreCase);
            System.Drawing.Color tint = System.Drawing.Color.FromArgb(255, 244, 229);
            // The loop covers c = 0, 1, 2 and maps 2 to cell 4, so the Type, System and hex cells
            // are tinted; the swatch cell keeps its own colour.
            for (int c = 0; c < 3; c++) row.Cells[c == 2 ? 4 : c].Style.BackColor = changed ? tint : System.Drawing.SystemColors.Window;
            row.Cells[2].Style.BackColor = changed ? tint : System.Drawing.SystemColors.Window;
        }

        private void Pick(int i)
        {
            SysRow r = _rows[i];
            using (ColorDialog d = new ColorDialog { FullOpen = true, AnyColor = true })
            {
                // Opens the dialog on the colour now shown, if there is one.
                if (r.Shown != null) d.Color = ColorTranslator.FromHtml(r.Shown);
                // Cancelling leaves New as it was.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Writes lowercase "#rrggbb": R=255, G=128, B=0 gives "#ff8000".
                r.New = "#" + d.Color.R.ToString("x2") + d.Color.G.ToString("x2") + d.Color.B.ToString("x2");
                ShowRow(i);
            }
        }

        private void LoadStd()
        {
            Dictionary<string, string> std = SysColors.LoadStandard(_std);
            int set = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                string c;
                // A row is set only when the standard has its key and that colour differs from the
                // one now shown, so rows that already match are not counted.
                if (std.TryGetValue(SysColors.Key(_rows[i].Kind, _rows[i].Name), out c) && !string.Equals(c, _rows[i].Shown, StringComparison.OrdinalIgnoreCase))
                { _rows[i].New = c; ShowRow(i); set++; }
            }
            _note.Text = set == 0 ? "Every system here already matches the standard (or isn't in it)."
                : set + " system" + (set == 1 ? "" : "s") + " set to the standard's colour. Apply to put them in the model.";
        }

        private void SaveStd(Button load)
        {
            try
            {
                // Any exception from the save, including one from a null path, is reported in a
                // message box, and the form stays open.
                int n = SysColors.SaveStandard(_std, _rows);
                _note.Text = n + " colour" + (n == 1 ? "" : "s") + " saved to the standard (others already in it are kept).";
                load.Enabled = true;
            }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't save the standard: " + ex.Message, "Brightforge Works"); }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class SystemColors : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIApplication uiapp = data.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // No active document means there is no model to read, so the command stops before
            // building the form.
            if (uidoc == null) { TaskDialog.Show("Brightforge Works", "Open a model first."); return Result.Cancelled; }
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            if (doc.IsFamilyDocument) { TaskDialog.Show("Brightforge Works", "System Colors works in a project, not a family."); return Result.Cancelled; }
            using (SysColorsForm f = new SysColorsForm(doc, doc.ActiveView))
            {
                Owner owner = new Owner();
                // If the main window handle cannot be read, the dialog is still shown, with the
                // default handle.
                try { owner.Handle = uiapp.MainWindowHandle; } catch { }
                // Closing with Close, Escape or the window's X returns Cancelled without touching
                // the model.
                if (f.ShowDialog(owner) != DialogResult.OK || !f.ApplyNow) return Result.Cancelled;
                string report;
                // Execute opens no transaction itself under manual mode; any error from Apply is
                // shown and the command returns Failed.
                try { report = SysColors.Apply(doc, doc.ActiveView, f.Rows); }
                catch (Exception ex) { TaskDialog.Show("Brightforge Works", "Couldn't apply the colours: " + ex.Message); return Result.Failed; }
                TaskDialog.Show("Brightforge Works · System Colors", report);
            }
            return Result.Succeeded;
        }
    }
}
