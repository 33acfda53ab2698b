// Stand-in for the game's Steam sign-in (climbing game): sign-in is not rebuilt; the host passes the
// local player's Steam id and persona name, and everything else reads them from here.
public static class StandInSteam
{
    public static string SteamId64 { get; private set; } = "";
    public static string PersonaName { get; private set; } = "";
    public static bool SignedIn { get; private set; }

    public static void SignIn(string steamId64, string personaName)
    {
        SteamId64 = steamId64 ?? "";
        PersonaName = personaName ?? "";
        SignedIn = SteamId64.Length > 0;
    }
}
