using System;
using Conversions;

namespace Hi.Disp;

/// <summary>
/// What FramePins.Create carries from one frame of an engine to the next: the decoded pin names and
/// the pins of the last frame, against which PinsChanged is told.
/// </summary>
internal sealed class FramePinScratchField
{
    internal readonly StringCache Names = new();
    internal PinRecord[] LastPins = Array.Empty<PinRecord>();
}
