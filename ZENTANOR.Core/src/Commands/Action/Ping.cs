using System;

using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Action;

/// <summary>Tiny driver-feedback heartbeat command; the driver echoes it back in its feedback.</summary>
public class Ping : ICommand, IDriverFeedbackItem
{
    /// <summary>
    /// A timestamp in milliseconds chosen by the sender, returned unchanged in the echo.
    /// </summary>
    public long TimeMs;

    public string Payload = string.Empty;

    public Ping(long timeMs = 0)
    {
        TimeMs = timeMs;
    }

    public CommandType Type => CommandType.Ping;
    public CommandCategory Category => CommandCategory.Action;
    public FeedbackType FeedbackType => FeedbackType.Ping;
    public string ToString => "Ping";
}
