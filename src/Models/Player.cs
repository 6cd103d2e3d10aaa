using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.Misc;
using Un4seen.Bass.AddOn.Enc;

namespace MzapService.Models
{
    public enum PlayerMode
    {
        None = 0,
        RepeatOne = 1,
        RepeatAll = 2,
        Shuffle = 3,
        StopAfterThisTrack = 4
    }

    public enum PlayerSource
    {
        Files = 0,
        Stream = 1,
        Input = 2
    }
}
