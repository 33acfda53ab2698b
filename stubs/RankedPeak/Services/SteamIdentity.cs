// Stand-in for the race add-on's Steam identity helper (the race add-on the plug-in builds on): the
// local player's Steam id and persona name, as the game's Steam sign-in has them.
namespace RankedPeak.Services
{
    public static class SteamIdentity
    {
        public static string GetSteamId64()
        {
            return StandInSteam.SteamId64 ?? "";
        }

        public static string GetPersonaName()
        {
            return StandInSteam.PersonaName ?? "";
        }

        public static bool SignedIn => StandInSteam.SignedIn;
    }
}
