namespace lanneren.Engine;

/// <summary>
/// The game-suggestions board of the API (GamesSuggestions window): the list ("name|votes&lt;br&gt;..."),
/// the signed-in user's votes ("name;name"), ban check, add, vote and remove. Each call posts one
/// action with the API credentials and the user's login, and gives the raw reply ("OFFLINE" when
/// the post fails, as Functions.PostRequest does). Blocking: the window runs them off the UI thread.
/// </summary>
public sealed class gamesSugestions
{
    private readonly Functions _functions = new();

    public string GameListGet() => Post("games_suggestions_list");

    public string GetMyVotes() => Post("games_suggestions_my_votes");

    public string BanCheck() => Post("games_suggestions_ban_check");

    public string AddGame(string gamename) => Post("games_suggestions_add", gamename);

    public string VoteForGame(string gamename) => Post("games_suggestions_vote", gamename);

    public string RemoveGame(string gamename) => Post("games_suggestions_remove", gamename);

    private string Post(string action, string gamename = null)
    {
        var login = _functions.GetLoginData();
        var values = new Dictionary<string, string>
        {
            { "action", action },
            { "api_user", _functions.mysqlapilogin() },
            { "api_password", _functions.mysqlapipass() },
            { "secret_code", _functions.mysqlapihash() },
            { "username", login.Length > 0 ? login[0] : "" },
        };
        if (gamename != null) values["gamename"] = gamename;
        return _functions.PostRequest(_functions.mysqlapiurl(), values);
    }
}
