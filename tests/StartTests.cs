// Forms share Mono's one Windows Forms thread, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeTor.Tests;

/// <summary>
/// Builds the studio window once per machine and checks its canvas size, panel titles, switch
/// button and first layer.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Walks the tree depth-first and returns each child just before its own descendants. The root
    /// itself is left out, so a form yields only what it contains.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    [Theory]
    [InlineData(StudioMachine.Rendalin, 500, 300)]
    [InlineData(StudioMachine.Metalmaster, 110, 110)]
    internal void StudioIsBuiltForEachMachine(StudioMachine machine, double width, double height)
    {
        using var form = new StudioForm(machine);
        var controls = Descendants(form).ToList();
        // Assert.Single also fails if a second canvas is nested anywhere in the window.
        var canvas = Assert.Single(controls.OfType<DrawingCanvas>());
        Assert.Equal((width, height), (canvas.WorkspaceWidthMm, canvas.WorkspaceHeightMm));
        var titles = controls.OfType<Label>().Select(label => label.Text).ToList();
        Assert.Contains("Layers", titles);
        Assert.Contains("Machine", titles);
        Assert.Contains(controls.OfType<Button>(), button => button.Text == "Switch machine ▾");
        // The Metalmaster's first layer engraves; the Rendalin's cuts.
        Assert.Equal(machine == StudioMachine.Metalmaster ? LayerMode.Engrave : LayerMode.Cut, canvas.Document.Layers[0].Mode);
        // A freshly built window is expected to report no next machine.
        Assert.Null(form.NextMachine);
    }
}
