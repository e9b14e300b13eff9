/*
 * Walks the client from a plain start through the main menu, the login screen and character select
 * into the world and back to login, and runs the m29ui smoke mode against a live server. Each test
 * builds a ClientTree, which is disposed at the end, and drives it by pressing buttons by their
 * label. Waits use Until, which polls a condition, so server replies can arrive over later frames.
 * Tests that need a server start a GameServer first and pass its Url to the client as a "--server"
 * argument.
 */
using Evvelia.Client;
using Evvelia.ClientCore;
using Godot;

namespace Evvelia.Tests;

/// <summary>In-process client runs share the engine's static state, so they never run side by side.</summary>
[CollectionDefinition("client", DisableParallelization = true)]
public class ClientCollection { }

[Collection("client")]
public class EntryTests
{
    [Fact]
    public void PlainStart_ShowsTheMainMenu_AndPlayLeadsToLogin()
    {
        using var c = new ClientTree();
        // A few frames let the first scene load before the menu is checked.
        c.Step(3);
        Assert.IsType<MainMenu>(c.Tree.CurrentScene);
        c.Press("Oyna");
        c.Until(() => c.Tree.CurrentScene is Login, what: "login screen");
    }

    [Fact]
    public void Login_ClientChecksFirst_ThenTheServerRefusesAWrongPassword()
    {
        using var server = new GameServer();
        // The account is registered straight through AuthApi, so the later wrong-password attempt
        // is checked against an account that really exists.
        new AuthApi(server.Url).RegisterAsync("ayaz_kam", "parola123").Wait();
        using var c = new ClientTree("--server " + server.Url);
        c.Press("Oyna");

        // An empty username with a valid password must be refused by the client before anything is
        // sent.
        c.LoginScreen(server.Url, "", "parola123");
        c.Press("Giriş yap");
        Assert.True(c.Shows(Texts.ErrorCode("invalid_username")));
        // Fields are found by part of their visible text, so renaming those hints breaks these
        // lookups.
        c.Field("küçük harf").Text = "ayaz_kam";
        c.Field("en az").Text = "kisa";
        c.Press("Giriş yap");
        Assert.True(c.Shows(Texts.ErrorCode("invalid_password")));
        // Both refusals above were decided in the client, so the server log must hold no trace of
        // a login attempt yet.
        Assert.DoesNotContain("Dumanl", server.Log);

        c.Field("en az").Text = "yanlis-parola";
        c.Press("Giriş yap");
        // Only this attempt reaches the server, so its error text comes back asynchronously and
        // needs a polling wait.
        c.Until(() => c.Shows(Texts.ErrorCode("invalid_credentials")), what: "invalid_credentials text");
        Assert.IsType<Login>(c.Tree.CurrentScene);
    }

    [Fact]
    public void CharacterSelect_RefusesABadName_CreatesEntersAndLogsOut()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.Press("Oyna");
        c.SignIn(server.Url, "boke_han");
        c.Until(() => c.Shows("Henüz karakterin yok"), what: "empty character list");

        var name = c.Field("3–16");
        // "Ay4z" fails the client's name rule, so nothing is created and the list stays empty.
        name.Text = "Ay4z";
        c.Press("Oluştur");
        Assert.True(c.Shows(Texts.ErrorCode("invalid_name")));
        Assert.Equal(0, c.Find<ItemList>().ItemCount);

        name.Text = "Ayazhan";
        c.Press("Oluştur");
        c.Until(() => c.Find<ItemList>().ItemCount == 1, what: "created character");
        Assert.StartsWith("Ayazhan", c.Find<ItemList>().GetItemText(0));

        c.Press("Oyuna gir");
        // Entering the world gets a longer wait limit (30) than the default.
        c.Until(() => c.Tree.CurrentScene is World, 30, "world");
        c.Step(10);
        c.Key(Key.Escape, frames: 0);
        c.Press(Texts.GameMenuLogout);
        // The confirmation's Confirmed signal is emitted directly, as its OK button would do,
        // instead of clicking inside the dialog.
        c.Find<ConfirmationDialog>(d => d.Visible).EmitSignal(AcceptDialog.SignalName.Confirmed);
        c.Until(() => c.Tree.CurrentScene is Login, what: "back at login");
    }

    [Fact]
    public void M29ui_ReachesTheWorld_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_m29", "--m29ui", 120);
        Assert.Contains("m29ui", output);
    }
}
