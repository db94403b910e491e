// Stand-in for the Unreal.Core types that ParserPoc uses.
namespace Unreal.Core.Exceptions
{
    public class ReplayNotCompletedException() : Exception("Replay is not complete.");
}

namespace Unreal.Core.Models.Enums
{
    public enum ParseMode { Minimal }
}
