/*
 * Handles form events: a single dropped SVG or text-import file goes to its import action while
 * the design is unlocked, closing is refused during a job or when CanDiscard declines, and first
 * display fits the canvas and starts the readiness timer.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BribeTor;

internal sealed partial class StudioForm : Form
{
    private void OnDragEnter(object? sender, DragEventArgs eventArgs)
    {
        // Copy is offered only for exactly one SVG or text-import file while unlocked; multiple
        // files set no effect.
        if (!designLocked && eventArgs.Data?.GetData(DataFormats.FileDrop) is string[] files
            && files.Length == 1
            && (Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase)
                || IsTextImportFile(files[0])))
        {
            eventArgs.Effect = DragDropEffects.Copy;
        }
    }

    private void OnDragDrop(object? sender, DragEventArgs eventArgs)
    {
        if (!designLocked
            && eventArgs.Data?.GetData(DataFormats.FileDrop) is string[] files
            && files.Length == 1)
        {
            // Text import is checked first, so a file matching both goes to ShowTextImport.
            if (IsTextImportFile(files[0]))
            {
                RunFileAction(() => ShowTextImport(files[0]));
            }
            else if (Path.GetExtension(files[0]).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                RunFileAction(() => ImportSvg(files[0]));
            }
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        // A pending NextMachine skips CanDiscard; an active job blocks closing regardless.
        eventArgs.Cancel = jobOperation || (!NextMachine.HasValue && !CanDiscard());
    }

    private async void OnFormShown(object? sender, EventArgs eventArgs)
    {
        canvas.FitWorkspace();
        readinessTimer.Start();
        // Fitting and the timer start happen before this first await.
        await RefreshControllerReadiness();
    }

    private sealed record RendalinReadiness(
        string InstanceId,
        bool Connected,
        string MachineSummary,
        string Message,
        string? Firmware = null,
        bool Ready = false);

    private sealed record LayerChoice(Guid Id, string Text)
    {
        /// <summary>
        /// List controls display Text, while Id identifies the layer.
        /// </summary>
        public override string ToString() => Text;
    }

    private readonly record struct TextSettings(
        string Content,
        double SizeMm,
        ParagraphAlignment Alignment,
        double BoxWidthMm);
}
