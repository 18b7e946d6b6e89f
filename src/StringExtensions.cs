/*
 * Compares a game string with one behind a pointer, by their converted managed text.
 */
using MioGame;

namespace MioModdingApi
{
    public static class StringExtensions
    {
        public static unsafe bool Equals(this MioGame.String str, MioGame.String* other)
        {
            return Util.MioStringToString(str) == Util.MioStringToString(*other);
        }
    }
}
