using System;

namespace TormeRa.Interop
{
    /// <summary>
    /// Bit flags for Rmsdk display element kinds; BodyRegion | Text gives 5, and no member is zero.
    /// </summary>
    [Flags]
    public enum RmsdkDisplayElementType
    {
        BodyRegion = 0x001,
        SideRegion = 0x002,
        Text = 0x004,
        Embed = 0x008,
        WalkEmbed = 0x0010
    }
}
