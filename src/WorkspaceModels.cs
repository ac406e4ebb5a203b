/*
 * Declares the shared enums for drawing, layer, controller and plate options. PlateCorners and
 * PlateHoles are bit flags, so their values can be combined.
 */
using System;

namespace BribeTor;

public enum DrawingKind { Rectangle, Ellipse, Line, Text, Polyline, QrCode }

public enum DrawingTool { Select, Rectangle, Ellipse, Line, Text, Hand, Nodes }

public enum ArtworkAlignment
{
    Left,
    HorizontalCenter,
    Right,
    Top,
    VerticalCenter,
    Bottom,
    DistributeHorizontally,
    DistributeVertically
}

public enum ParagraphAlignment { Left, Center, Right }

public enum LayerMode { Cut, Engrave, Guide }

public enum FibreHatchOutline { None, BeforeFill, AfterFill }

public enum ControllerQuery { Descriptors, Firmware, StoredJobs, TravelLimits, Position }

public enum TopWisdomRunState { Unknown, Idle, Working, Paused }

enum StudioMachine { Rendalin, Metalmaster }

[Flags]
enum PlateCorners
{
    None = 0,
    TopLeft = 1,
    TopRight = 2,
    BottomLeft = 4,
    BottomRight = 8,
    /// <summary>
    /// All is the union of the four corner bits: 1|2|4|8 = 15.
    /// </summary>
    All = 15
}

[Flags]
enum PlateHoles
{
    None = 0,
    TopLeft = 1,
    TopRight = 2,
    BottomLeft = 4,
    BottomRight = 8,
    CenterLeft = 16,
    CenterRight = 32,
    /// <summary>
    /// All covers the six hole bits, 1 through 32, which sum to 63.
    /// </summary>
    All = 63
}
