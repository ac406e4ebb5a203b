/*
 * Turns filled outlines into horizontal laser raster rows and provides a modal picker for the two
 * studio machines. Fill checks the DPI and passes a row spacing to FillAtSpacing. That method
 * intersects every non-horizontal contour edge with row centre lines, pairs the sorted crossings
 * of each shape into spans, then merges the spans of all shapes row by row through Union. Choose
 * builds the picker form and wires two owner-drawn MachineCard buttons to a local result. It shows
 * the form modally and returns the clicked machine, or null when the dialog closes any other way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BribeTor;

internal static class LaserRasterGeometry
{
    /// <summary>
    /// One budget covers every shape in a call, so the whole job fails once the total crossing
    /// count passes it.
    /// </summary>
    private const int MaximumIntersections = 400_000;
    /// <summary>
    /// Spans narrower than this are dropped before merging, and a row left with no spans produces
    /// no output row.
    /// </summary>
    private const double MinimumRunMillimetres = 0.001;

    public static IReadOnlyList<LaserRasterRow> Fill(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<DrawingPoint>>> shapes,
        int dpi = 500)
    {
        // Row spacing is 25.4 / dpi millimetres, so 500 DPI gives rows 0.0508 mm apart.
        if (dpi is not (250 or 500 or 1000))
        {
            throw new InvalidDataException("Choose 250, 500, or 1000 DPI for engraving.");
        }

        return FillAtSpacing(shapes, 25.4 / dpi);
    }

    /// <summary>
    /// Each shape is a list of closed contours, and the last point of each contour joins back to
    /// its first.
    /// </summary>
    internal static IReadOnlyList<LaserRasterRow> FillAtSpacing(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<DrawingPoint>>> shapes,
        double lineSpacing,
        double rowOrigin = 0)
    {
        // Row r samples at its centre, half a spacing above its lower edge; with spacing 0.1 and
        // origin 0, row 3 lies at Y 0.35.
        double RowCenter(int row) => (row + 0.5) * lineSpacing + rowOrigin;
        var rows = new SortedDictionary<int, List<LaserRasterSpan>>();
        var intersections = 0;

        foreach (var contours in shapes)
        {
            // Crossings are gathered per shape so that the even-odd pairing below works within one
            // shape: an inner contour of the same shape cuts a hole, while separate shapes are
            // only unioned later.
            var crossings = new Dictionary<int, List<double>>();
            foreach (var contour in contours)
            {
                for (var index = 0; index < contour.Count; index++)
                {
                    var first = contour[index];
                    // The modulo closes the contour, and a one-point contour yields a zero-length
                    // edge that the horizontal test skips.
                    var second = contour[(index + 1) % contour.Count];
                    // A horizontal edge never crosses a row centre strictly between its ends, and
                    // it would divide by zero in the interpolation.
                    if (first.Y == second.Y)
                    {
                        continue;
                    }

                    // Only rows whose centre lies in [minY, maxY) are visited, so a vertex sitting
                    // exactly on a row centre counts once for the edge above it. With spacing 1,
                    // origin 0 and Y from 0.2 to 2.7, firstRow is ceil(-0.3) = 0 and lastRow is
                    // ceil(2.2) = 3, so rows 0, 1 and 2 are visited at 0.5, 1.5 and 2.5.
                    var firstRow = (int)Math.Ceiling(
                        (Math.Min(first.Y, second.Y) - rowOrigin) / lineSpacing - 0.5);
                    var lastRow = (int)Math.Ceiling(
                        (Math.Max(first.Y, second.Y) - rowOrigin) / lineSpacing - 0.5);
                    for (var row = firstRow; row < lastRow; row++)
                    {
                        // The count is checked before each crossing is stored, so the exception
                        // fires at crossing 400,001 and returns no partial rows.
                        if (++intersections > MaximumIntersections)
                        {
                            throw new InvalidDataException(
                                "The filled design has too much detail for one engraving job.");
                        }

                        // Because the row centre lies in [minY, maxY), this fraction along the
                        // edge stays in [0, 1).
                        var interpolation = (RowCenter(row) - first.Y) / (second.Y - first.Y);
                        if (!crossings.TryGetValue(row, out var rowCrossings))
                        {
                            crossings[row] = rowCrossings = [];
                        }
                        rowCrossings.Add(first.X + (second.X - first.X) * interpolation);
                    }
                }
            }

            // Row order here does not matter, because results are keyed into the sorted rows
            // dictionary.
            foreach (var (row, rowCrossings) in crossings)
            {
                // After sorting, crossings pair as (0,1), (2,3) and so on, which is the even-odd
                // rule. With an odd count the last crossing stays unpaired and is ignored.
                rowCrossings.Sort();
                for (var index = 1; index < rowCrossings.Count; index += 2)
                {
                    var left = rowCrossings[index - 1];
                    var right = rowCrossings[index];
                    if (right - left >= MinimumRunMillimetres)
                    {
                        if (!rows.TryGetValue(row, out var rowSpans))
                        {
                            rows[row] = rowSpans = [];
                        }
                        rowSpans.Add(new LaserRasterSpan(left, right));
                    }
                }
            }
        }

        // The SortedDictionary yields row indices in ascending order, so rows run from lowest Y
        // upward, and each row reports its centre Y.
        return [.. rows.Select(row => new LaserRasterRow(
            RowCenter(row.Key),
            Union(row.Value)))];
    }

    /// <summary>
    /// Sorts the list in place by left edge, then sweeps it, extending the last merged span
    /// whenever the next one overlaps or touches it. For example, [0,2], [1,3] and [5,6] become
    /// [0,3] and [5,6]. It reads spans[0] unchecked, which works because a row only exists once a
    /// span has been added.
    /// </summary>
    private static IReadOnlyList<LaserRasterSpan> Union(List<LaserRasterSpan> spans)
    {
        spans.Sort((first, second) => first.Left.CompareTo(second.Left));
        var united = new List<LaserRasterSpan>(spans.Count) { spans[0] };
        foreach (var span in spans.Skip(1))
        {
            var last = united[^1];
            if (span.Left <= last.Right)
            {
                united[^1] = new LaserRasterSpan(last.Left, Math.Max(last.Right, span.Right));
            }
            else
            {
                united.Add(span);
            }
        }
        return united;
    }
}

internal static class MachineSelectionDialog
{
    private static readonly Color Masthead = Color.FromArgb(24, 33, 45);
    private static readonly Color Surface = Color.FromArgb(242, 244, 247);
    private static readonly Color Ink = Color.FromArgb(24, 33, 45);
    private static readonly Color Muted = Color.FromArgb(77, 89, 105);
    private static readonly Color Teal = Color.FromArgb(8, 119, 101);
    private static readonly Color TealTint = Color.FromArgb(232, 245, 241);
    private static readonly Color Border = Color.FromArgb(207, 215, 225);

    /// <summary>
    /// Returns the clicked machine, or null on Cancel, Escape or closing the window; current only
    /// preselects and highlights a card.
    /// </summary>
    internal static StudioMachine? Choose(IWin32Window? owner = null, StudioMachine? current = null)
    {
        // Using declarations dispose in reverse order, so the dialog declared last is disposed
        // before the fonts, icon and logos its cards draw with.
        using var co2Logo = Branding.CreateMachineLogo(StudioMachine.Rendalin);
        using var fibreLogo = Branding.CreateMachineLogo(StudioMachine.Metalmaster);
        using var icon = Branding.CreateIcon();
        using var baseFont = new Font("Segoe UI", 10);
        using var titleFont = new Font(baseFont.FontFamily, 17, FontStyle.Bold);
        using var machineFont = new Font(baseFont.FontFamily, 12, FontStyle.Bold);
        using var dialog = new Form
        {
            Text = "MarkStudio by Harborline Tools",
            Icon = icon,
            ClientSize = new Size(720, 390),
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Surface,
            ForeColor = Ink,
            AutoScaleDimensions = new SizeF(96, 96),
            AutoScaleMode = AutoScaleMode.Dpi,
            Font = baseFont,
            ShowInTaskbar = owner is null,
            MaximizeBox = false,
            MinimizeBox = false,
            KeyPreview = true
        };
        // A fixed 104-pixel header row sits above a content row that takes the rest of the height.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        dialog.Controls.Add(layout);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            BackColor = Masthead,
            Padding = new Padding(28, 0, 28, 0),
            Margin = Padding.Empty
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Controls.Add(Branding.CreateStudioWordmark(new Size(348, 67)), 0, 0);
        layout.Controls.Add(header, 0, 0);

        // Content rows hold a 42-pixel title, the cards filling the middle, and a 48-pixel button
        // row.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(28, 16, 28, 17),
            Margin = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        content.Controls.Add(new Label
        {
            Text = "Choose a machine",
            Font = titleFont,
            ForeColor = Ink,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Margin = Padding.Empty
        }, 0, 0);
        layout.Controls.Add(content, 0, 1);

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var co2 = new MachineCard(StudioMachine.Rendalin, co2Logo,
            "Rendalin (TM)", "CO₂ laser", "500 × 300 mm bed", machineFont,
            current == StudioMachine.Rendalin, 0)
        {
            Margin = new Padding(0, 0, 8, 0)
        };
        var fibre = new MachineCard(StudioMachine.Metalmaster, fibreLogo,
            "Metalmaster (MM)", "Fibre laser", "110 × 110 mm field", machineFont,
            current == StudioMachine.Metalmaster, 1)
        {
            Margin = new Padding(8, 0, 0, 0)
        };
        // Runs on Load and clamps the dialog to the working area of the owner's screen, or of its
        // own screen without an owner. When the client height is then under 340 logical pixels,
        // the header, content padding and button row shrink so the cards keep room.
        void FitToWorkingArea(IWin32Window owner, object? _, EventArgs __)
        {
            var screen = (owner is null
                ? Screen.FromControl(dialog)
                : Screen.FromHandle(owner.Handle)).WorkingArea;
            dialog.Size = new Size(
                Math.Min(dialog.Width, screen.Width),
                Math.Min(dialog.Height, screen.Height));
            if (dialog.ClientSize.Height < Device(340))
            {
                layout.RowStyles[0].Height = Device(76);
                content.Padding = new Padding(
                    Device(20), Device(10), Device(20), Device(10));
                content.RowStyles[2].Height = Device(42);
            }
        }
        // Converts 96-DPI logical pixels to device pixels by the DisplayDpi ratio; at 144 DPI,
        // Device(340) is 510.
        int Device(int value) => (int)Math.Round(value * (double)dialog.DisplayDpi() / 96);
        cards.Controls.Add(co2, 0, 0);
        cards.Controls.Add(fibre, 1, 0);
        content.Controls.Add(cards, 0, 1);

        // Its Cancel result closes the modal dialog without OK, so Choose returns null.
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Size = new Size(92, 34),
            Margin = Padding.Empty,
            TabIndex = 1,
            BackColor = Color.White,
            ForeColor = Ink,
            UseVisualStyleBackColor = false,
            FlatStyle = FlatStyle.Flat
        };
        cancel.FlatAppearance.BorderColor = Border;
        cancel.FlatAppearance.MouseOverBackColor = TealTint;
        content.Controls.Add(cancel, 0, 2);
        dialog.CancelButton = cancel;
        // Without a current machine, or with Rendalin, the CO₂ card starts focused and Enter
        // accepts it.
        var active = current == StudioMachine.Metalmaster ? fibre : co2;
        // Enter clicks the active card, which runs its Click handler into Select just like a mouse
        // click.
        dialog.AcceptButton = active;
        dialog.ActiveControl = active;
        // Focus is requested again once the window is visible, in addition to the ActiveControl
        // assignment.
        dialog.Shown += (_, _) => active.Focus();
        // owner may still be null here; FitToWorkingArea checks for that and falls back to the dialog's own
        // screen.
        dialog.Load += (_, _) => FitToWorkingArea(owner!, null, EventArgs.Empty);
        // KeyPreview lets the form see arrow keys ahead of the focused card. The handler only acts
        // while a card has focus, and it suppresses the key press once it has moved focus.
        dialog.KeyDown += (_, args) =>
        {
            if (args.KeyCode is not (Keys.Left or Keys.Right)
                || !(co2.Focused || fibre.Focused))
            {
                return;
            }
            (args.KeyCode == Keys.Left ? co2 : fibre).Focus();
            args.SuppressKeyPress = true;
        };
        // Select captures this value, and Choose reads it only when ShowDialog returns OK.
        StudioMachine? result = null;
        void Select(StudioMachine machine)
        {
            result = machine;
            // Setting DialogResult on a modal form closes it, so ShowDialog returns OK.
            dialog.DialogResult = DialogResult.OK;
        }
        co2.Click += (_, _) => Select(co2.Machine);
        fibre.Click += (_, _) => Select(fibre.Machine);
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == DialogResult.OK
            ? result
            : null;
    }

    // An owner-drawn button that fills a whole machine card.
    private sealed class MachineCard : Button
    {
        /// <summary>
        /// The bitmap belongs to Choose, which disposes it; the card only draws it.
        /// </summary>
        private readonly Bitmap logo;
        private readonly string machineType;
        private readonly string dimensions;
        private readonly Font machineFont;
        /// <summary>
        /// When set, the card stays in the highlighted style regardless of hover or focus.
        /// </summary>
        private readonly bool current;
        /// <summary>
        /// Set by mouse enter and leave, and each change triggers a repaint.
        /// </summary>
        private bool hovered;

        internal StudioMachine Machine { get; }

        internal MachineCard(
            StudioMachine machine,
            Bitmap logo,
            string name,
            string machineType,
            string dimensions,
            Font machineFont,
            bool current,
            int tabIndex)
        {
            Machine = machine;
            this.logo = logo;
            this.machineType = machineType;
            this.dimensions = dimensions;
            this.machineFont = machineFont;
            this.current = current;
            // OnPaint clears whatever the base button draws, so Text never shows on screen;
            // AccessibleName also carries the dimensions.
            Text = $"{name}{Environment.NewLine}{machineType}";
            AccessibleName = $"{name}, {machineType}, {dimensions}";
            AccessibleDescription = current ? "Current machine" : null;
            Dock = DockStyle.Fill;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            TabIndex = tabIndex;
            // The layout depends on the card size, so ResizeRedraw repaints the whole card on
            // resize, and double buffering hides the clear-and-redraw.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        /// <summary>
        /// Marks Left and Right as input keys so they reach key events rather than dialog
        /// navigation, letting the form's KeyDown handler move focus between the cards.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            return key is Keys.Left or Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            int Device(int value) => (int)Math.Round(value * (double)this.DisplayDpi() / 96);
            // The base paint also raises the Paint event, and its output is then wiped by the
            // Clear below.
            base.OnPaint(eventArgs);
            var graphics = eventArgs.Graphics;
            var bounds = ClientRectangle;
            // Too small to hold the border, so nothing of the card is drawn.
            if (bounds.Width < 2 || bounds.Height < 2)
            {
                return;
            }
            var active = hovered || current || Focused;
            graphics.Clear(active ? TealTint : Color.White);
            using var outline = new Pen(active ? Teal : Border, Device(Focused ? 2 : 1));
            // A pen strokes centred on its path, so insetting by half its width keeps the stroke
            // inside the card; a 2-pixel pen is inset 1 with a rectangle of W - 2.
            var inset = outline.Width / 2f;
            graphics.DrawRectangle(outline, inset, inset,
                bounds.Width - outline.Width, bounds.Height - outline.Width);
            var sideInset = Device(20);
            var caption = Device(25);
            // Marks the top of the type caption and leaves 66 pixels below for the 25-pixel type
            // line and 22-pixel dimensions line. The floor of 37 keeps the logo box about 9 pixels
            // tall. At 96 DPI with a card 200 high, logoBottom is 134 and the logo box spans Y 17
            // to 123.
            var logoBottom = Math.Max(Device(37), bounds.Height - Device(66));
            var logoBounds = new Rectangle(
                sideInset,
                Device(17),
                Math.Max(1, bounds.Width - 2 * sideInset),
                Math.Max(1, logoBottom - Device(28)));
            // The smaller ratio fits the logo inside the box while keeping its aspect ratio, and
            // the logo is drawn left-aligned and vertically centred. A 400×100 logo in a 300×106
            // box scales by 0.75 to 300×75 at Y 17 + 15.5 = 32.5.
            var scale = Math.Min(
                (float)logoBounds.Width / logo.Width,
                (float)logoBounds.Height / logo.Height);
            var logoDestination = new RectangleF(
                logoBounds.X,
                logoBounds.Y + (logoBounds.Height - logo.Height * scale) / 2,
                logo.Width * scale,
                logo.Height * scale);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(logo, logoDestination);
            // Reserves 16 more pixels on the right for the arrow, so long text ends in an ellipsis
            // instead of running under it.
            var textWidth = Math.Max(1, bounds.Width - 2 * sideInset - Device(16));
            TextRenderer.DrawText(
                graphics,
                machineType,
                machineFont,
                new Rectangle(sideInset, logoBottom, textWidth, caption),
                Ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(
                graphics,
                dimensions,
                Font,
                new Rectangle(sideInset, logoBottom + caption, textWidth,
                    Device(22)),
                Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var arrow = new Pen(Teal, Device(2))
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            // Draws a 12-pixel shaft at the vertical middle of the type caption, with two barbs 5
            // pixels above and below meeting at its tip. The tip ends 3 pixels past the side
            // inset.
            var arrowX = bounds.Width - sideInset - Device(9);
            var arrowY = logoBottom + caption / 2f;
            graphics.DrawLine(arrow, arrowX, arrowY, arrowX + Device(12), arrowY);
            graphics.DrawLine(arrow, arrowX + Device(7), arrowY - Device(5),
                arrowX + Device(12), arrowY);
            graphics.DrawLine(arrow, arrowX + Device(7), arrowY + Device(5),
                arrowX + Device(12), arrowY);
        }
    }
}
