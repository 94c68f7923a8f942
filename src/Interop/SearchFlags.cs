using System;

namespace TormeRa.Interop
{
    [Flags]
    enum SearchFlags
    {
        None = 0,
        MatchCase = 1, // If clear, ignore case (actually alters case)
        Back = 2, // if set, reverse direction
        WholeWord = 4,  // if set, find whole word
        Wrap = 8, // Wrap mode
        IgnoreAccents = 0x10
    }
}
