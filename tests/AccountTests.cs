using System.Text.RegularExpressions;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Server;

namespace TaltaTia.Tests;

/// <summary>The Profile section's jobs through ProfileViewModel and SecurityViewModel, as the shell
/// builds them, against the stand-in server.</summary>
public class AccountTests
{
    /// <summary>
    /// The one password behind account creation and every later password prompt: two-factor setup,
    /// email change, export, delete and signing in again.
    /// </summary>
    private const string Pw = "correct horse 1";

    // A new account created through the page, then the test body on the UI thread.
    private static async Task Run(Func<ProfileViewModel, MainViewModel, TestServer, AppServices, Task> body)
    {
        // The harness is disposed before the server, since using declarations end in reverse
        // order.
        await using var server = await TestServer.StartAsync();
        using var h = new AppHarness(server.BaseUrl);
        await AppHarness.Ui(async () =>
        {
            var services = h.Services();
            // Exports land in the harness data folder; ExportSavesTheZipInDownloads checks the
            // file's folder against this value.
            services.DownloadsFolder = h.DataDir;
            var main = h.Main(services);
            var vm = main.Profile;
            vm.Email = "ann@example.com";
            vm.Password = Pw;
            await vm.CreateAccountAsync();
            // The page's message is passed as the assertion message, so a failed sign-up shows its
            // text.
            Assert.True(vm.IsSignedIn, vm.Message);
            await body(vm, main, server, services);
            await main.DisposeAsync();
        });
    }

    /// <summary>
    /// Takes the first run of eight digits in the text of the newest mail in the server's outbox,
    /// so it reads the code from the request just made.
    /// </summary>
    private static string MailedCode(TestServer server) => Regex.Match(server.Store.Outbox[^1].Text, @"\d{8}").Value;

    /// <summary>
    /// The password is set only after SignOut.
    /// </summary>
    private static async Task SignInAgain(ProfileViewModel vm, string password)
    {
        vm.SignOut();
        vm.Password = password;
        await vm.SignInAsync();
    }

    [Fact]
    public Task CreatedAccountSignsInAndTheShellFollows() => Run(async (vm, main, _, _) =>
    {
        // With no name chosen yet, the shell's account name is expected to be ann, the part of the
        // address before the @.
        Assert.False(vm.NameChosen);
        Assert.Equal("ann@example.com", vm.Security.CurrentEmail);
        Assert.Equal("ann", main.AccountName);
        Assert.True(main.Friends.IsSignedIn && main.Community.IsSignedIn);

        vm.SignOut();
        // Signing out unloads the security section; signing in again loads it, as checked below.
        Assert.False(vm.Security.IsLoaded);
        Assert.Equal("Not signed in", main.AccountName);
        vm.Password = Pw;
        await vm.SignInAsync();
        Assert.True(vm.IsSignedIn && vm.Security.IsLoaded);
        // The password field is expected to be empty after a successful sign-in.
        Assert.Equal("", vm.Password);
    });

    [Fact]
    public Task AWrongPasswordShowsTheServersMessage() => Run(async (vm, _, _, _) =>
    {
        await SignInAgain(vm, "not the password");
        Assert.False(vm.IsSignedIn);
        Assert.Equal("Wrong email or password.", vm.Message);
    });

    [Fact]
    public Task TwoFactorCodeIsAskedForAtTheNextSignIn() => Run(async (vm, _, _, _) =>
    {
        var s = vm.Security;
        await s.StartSetupAsync();
        Assert.NotNull(s.QrCode);
        var key = s.SetupKey!;
        // Computes the current code from the setup key shown on the page, as an authenticator app
        // would.
        s.SetupCode = Totp.Code(key, DateTime.UtcNow);
        s.SetupPassword = Pw;
        await s.EnableAsync();
        Assert.True(s.IsShowingCodes, s.Message);
        // Enabling yields ten recovery codes, and the status then reports all ten left.
        Assert.Equal(10, s.RecoveryCodes.Count);
        await s.DoneWithCodesAsync();
        Assert.Equal("On. 10 recovery codes left.", s.TwoFactorStatus);

        await SignInAgain(vm, Pw);
        // Once two-factor is on, the right password alone leaves the user signed out with the code
        // prompt shown.
        Assert.True(vm.ShowCode && !vm.IsSignedIn);
        vm.TwoFactorCode = Totp.Code(key, DateTime.UtcNow);
        await vm.VerifyCodeAsync();
        Assert.True(vm.IsSignedIn, vm.Message);
        Assert.True(vm.ShowSignIn && vm.Security.IsOn);
    });

    [Fact]
    public Task ForgotPasswordIsResetWithTheMailedCode() => Run(async (vm, _, server, _) =>
    {
        vm.SignOut();
        vm.ForgotPassword();
        await vm.SendResetCodeAsync();
        Assert.True(vm.ShowReset, vm.Message);
        vm.ResetCode = MailedCode(server);
        // Chained assignment gives both fields the same new password.
        vm.NewPassword = vm.ConfirmPassword = "a new password";
        await vm.ResetPasswordAsync();
        Assert.True(vm.ShowSignIn, vm.Message);

        vm.Password = "a new password";
        await vm.SignInAsync();
        Assert.True(vm.IsSignedIn, vm.Message);
    });

    [Fact]
    public Task AnEditedProfileIsSaved() => Run(async (vm, _, _, _) =>
    {
        var saved = 0;
        vm.ProfileSaved += (_, _) => saved++;
        vm.StartEdit();
        // The edit name starts empty because no name has been chosen.
        Assert.Equal("", vm.EditName);
        // The name is padded with spaces, and "Ann" is expected after saving, so it is trimmed.
        vm.EditName = "  Ann  ";
        vm.EditBio = "Plays chess.";
        await vm.SaveProfileAsync();
        Assert.Equal(1, saved);
        Assert.False(vm.IsEditing);

        await vm.ActivateAsync();
        Assert.Equal(("Ann", "Plays chess.", true), (vm.DisplayName, vm.Bio, vm.NameChosen));
    });

    [Fact]
    public Task EmailChangesOnceTheMailedCodeIsConfirmed() => Run(async (vm, _, server, _) =>
    {
        var s = vm.Security;
        s.StartChangeEmail();
        s.NewEmail = "ann@new.example.com";
        s.EmailPassword = Pw;
        await s.SendEmailCodeAsync();
        Assert.True(s.IsEmailCode, s.Message);
        s.EmailCode = MailedCode(server);
        await s.ConfirmEmailAsync();
        Assert.Equal("ann@new.example.com", s.CurrentEmail);
        Assert.True(s.IsEmailIdle && vm.IsSignedIn);
    });

    [Fact]
    public Task ExportSavesTheZipInDownloads() => Run(async (vm, _, _, services) =>
    {
        string? shown = null;
        // Captures the path instead of opening a folder, so the test can check what ShowExport
        // passes.
        services.ShowInFolder = p => shown = p;
        var s = vm.Security;
        s.AskExport();
        s.ExportPassword = Pw;
        await s.ExportAsync();
        Assert.True(s.HasExportedFile, s.Message);
        Assert.Equal(services.DownloadsFolder, Path.GetDirectoryName(s.ExportedFile));
        // "PK" is the signature that begins a zip file.
        Assert.Equal("PK"u8.ToArray(), File.ReadAllBytes(s.ExportedFile!)[..2]);
        s.ShowExport();
        Assert.Equal(s.ExportedFile, shown);
    });

    [Fact]
    public Task DeletingTheAccountSignsOut() => Run(async (vm, _, _, _) =>
    {
        var s = vm.Security;
        s.AskDelete();
        s.DeletePassword = Pw;
        s.DeleteConfirmWord = "delete";
        await s.DeleteAccountAsync();
        // A confirm word other than SecurityViewModel.DeleteWord leaves the account in place.
        Assert.True(vm.IsSignedIn);
        s.DeleteConfirmWord = SecurityViewModel.DeleteWord;
        await s.DeleteAccountAsync();
        Assert.False(vm.IsSignedIn, s.Message);
        Assert.Equal("Your account was deleted, and this device is signed out.", vm.Info);

        await SignInAgain(vm, Pw);
        // The deleted account's old password no longer signs in.
        Assert.False(vm.IsSignedIn);
    });
}
