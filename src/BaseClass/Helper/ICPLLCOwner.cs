/*
 * The owner of a device tile: the platform, through which the tile logs.
 */
using System;

namespace SOLNOTEC.BaseClass.Helper
{
    public interface ICPLLCOwner
    {
        Action<string> onConsole { get; }
    }
}
