/*
 * Drives the account screen. A string-valued sign-in step chooses which of four panels is visible
 * (sign-in, second-factor code, forgot, reset), and the commands move between them. Every network
 * command goes through Run, which sets IsBusy, clears Message and usually Info, and turns an
 * ApiException into Message text. Each successful login ends in SignedInAsync, which clears
 * secrets, returns to the sign-in step, then loads the profile and after it the security panel.
 * The owned SecurityViewModel and the API's SessionChanged event feed back into this state, for
 * example by wiping the form after an account is deleted.
 */
using System;
using System.Threading.Tasks;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class ProfileViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public ProfileViewModel(AppServices services)
    {
        _services = services;
        // Security shares the same services, and its two events are wired once here for the life
        // of this view model.
        Security = new SecurityViewModel(services);
        // After deletion the form returns to a fresh sign-in step. Info is set last, so the
        // deletion notice is what stays on screen.
        Security.AccountDeleted += (_, _) =>
        {
            DisplayName = "";
            IsEditing = false;
            SignInStep = "signin";
            Email = Password = "";
            Message = null;
            Info = "Your account was deleted, and this device is signed out.";
        };
        Security.EmailChanged += async (_, _) =>
        {
            // This handler runs outside Run, so nothing else turns an ApiException into Message
            // here; catching it stops it escaping the async handler.
            try { await LoadProfileAsync(); }
            catch (ApiException) { }
        };

        // IsSignedIn is read live from the API and is not stored, so its change must be announced
        // by hand. Any sign-out, whatever its cause, also clears the security panel.
        services.Api.SessionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsSignedIn));
            if (!services.Api.IsSignedIn) Security.Reset();
        };
    }

    public SecurityViewModel Security { get; }

    // ---- Sign-in / account ----
    // Four states: signin, code, forgot, reset.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignIn), nameof(ShowCode),
        nameof(ShowForgot), nameof(ShowReset))]
    private string signInStep = "signin";

    /// <summary>
    /// A SignInStep value other than these four strings leaves every panel hidden.
    /// </summary>
    public bool ShowSignIn => SignInStep == "signin";
    public bool ShowCode => SignInStep == "code";
    public bool ShowForgot => SignInStep == "forgot";
    public bool ShowReset => SignInStep == "reset";

    [ObservableProperty] private string twoFactorCode = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodePrompt), nameof(CodeHint), nameof(CodeSwitchText))]
    private bool useRecoveryCode;

    public string CodePrompt => UseRecoveryCode
        ? "Enter one of your recovery codes"
        : "Enter the 6-digit code from your authenticator app";

    public string CodeHint => UseRecoveryCode ? "Recovery code" : "123 456";

    public string CodeSwitchText => UseRecoveryCode
        ? "Use my authenticator app instead"
        : "Use a recovery code instead";

    [ObservableProperty] private string resetCode = "";
    [ObservableProperty] private string newPassword = "";
    [ObservableProperty] private string confirmPassword = "";
    [ObservableProperty] private string? info;

    public bool IsSignedIn => _services.Api.IsSignedIn;

    [ObservableProperty] private string email = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string? message;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string displayName = "";
    [ObservableProperty] private string? bio;
    [ObservableProperty] private string? memberSince;

    // Has the member actually chosen this name, or is it just the email address,
    // waiting for them to choose?
    [ObservableProperty] private bool nameChosen;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string editName = "";
    [ObservableProperty] private string editBio = "";

    /// <summary>Raised after a save, so shells can refresh the display name.</summary>
    public event EventHandler? ProfileSaved;

    [RelayCommand]
    public void StartEdit()
    {
        // When the name is still only the email placeholder, the edit box starts empty, so the
        // member types a real name instead of editing the address.
        EditName = NameChosen ? DisplayName : "";
        EditBio = Bio ?? "";
        IsEditing = true;
        Message = null;
    }

    [RelayCommand]
    public void CancelEdit() => IsEditing = false;

    [RelayCommand]
    public async Task SaveProfileAsync()
    {
        await Run(async () =>
        {
            // The name is trimmed, and a blank bio is sent as null: "  " becomes null and "Hi "
            // becomes "Hi". The third argument is always null here.
            var profile = await _services.Api.UpdateProfileAsync(
                new UpdateProfileRequest(EditName.Trim(),
                    string.IsNullOrWhiteSpace(EditBio) ? null : EditBio.Trim(), null));
            // The screen shows what the server returned rather than the edited text.
            Show(profile);
            IsEditing = false;
            Message = "Saved.";
            // This runs only after the server accepted the change. On an ApiException, Run stops
            // before this point and editing stays open.
            ProfileSaved?.Invoke(this, EventArgs.Empty);
        });
    }

    [RelayCommand]
    public async Task SignInAsync()
    {
        await Run(async () =>
        {
            try
            {
                await _services.Api.LoginAsync(Email.Trim(), Password);
            }
            catch (TwoFactorRequiredException)
            {
                // The password was right; the account also wants a code.
                TwoFactorCode = "";
                // Each visit to the code step starts in authenticator mode with an empty box.
                UseRecoveryCode = false;
                SignInStep = "code";
                return;
            }
            await SignedInAsync();
        });
    }

    [RelayCommand]
    public async Task VerifyCodeAsync()
    {
        await Run(async () =>
        {
            if (string.IsNullOrWhiteSpace(TwoFactorCode))
            {
                Message = "Enter the code first.";
                return;
            }
            // The password is not cleared on entering the code step, so the same email and
            // password can be sent again. The code fills exactly one of the two slots, chosen by
            // the mode.
            await _services.Api.LoginAsync(
                Email.Trim(),
                Password,
                UseRecoveryCode ? null : TwoFactorCode,
                UseRecoveryCode ? TwoFactorCode : null);
            await SignedInAsync();
        });
    }

    [RelayCommand]
    public void ToggleRecoveryCode()
    {
        UseRecoveryCode = !UseRecoveryCode;
        TwoFactorCode = "";
        Message = null;
    }

    [RelayCommand]
    public void BackToSignIn()
    {
        SignInStep = "signin";
        Password = TwoFactorCode = ResetCode = NewPassword = ConfirmPassword = "";
        Message = Info = null;
    }

    [RelayCommand]
    public void ForgotPassword()
    {
        SignInStep = "forgot";
        Password = "";
        Message = Info = null;
    }

    [RelayCommand]
    public async Task SendResetCodeAsync()
    {
        await Run(async () =>
        {
            // This checks only for '@', on the untrimmed text, before any network call.
            if (!Email.Contains('@'))
            {
                Message = "Enter the email address of your TaltaTia account.";
                return;
            }
            await _services.Api.ForgotPasswordAsync(Email.Trim());
            ResetCode = NewPassword = ConfirmPassword = "";
            SignInStep = "reset";
            // The notice names the trimmed address without saying whether the account exists, and
            // the reset step is reached either way.
            Info = $"If {Email.Trim()} has a TaltaTia account, a code is on its way. " +
                   "It works for 30 minutes.";
        });
    }

    [RelayCommand]
    public async Task ResetPasswordAsync()
    {
        await Run(async () =>
        {
            // A mismatch is caught before any call. Two empty fields count as a match and are sent
            // to the server.
            if (NewPassword != ConfirmPassword)
            {
                Message = "The two new passwords don't match.";
                return;
            }
            await _services.Api.ResetPasswordAsync(Email.Trim(), ResetCode, NewPassword);
            // BackToSignIn clears Info, so the success notice has to be set after it.
            BackToSignIn();
            Info = "Password changed, and every device was signed out. Sign in with your new password.";
        });
    }

    private async Task SignedInAsync()
    {
        Password = TwoFactorCode = "";
        SignInStep = "signin";
        Info = null;
        // The profile loads first. If it throws, the security panel is not loaded and Run shows
        // the error.
        await LoadProfileAsync();
        await Security.LoadAsync();
    }

    [RelayCommand]
    public async Task CreateAccountAsync()
    {
        await Run(async () =>
        {
            // If registration fails, the login is never attempted.
            await _services.Api.RegisterAsync(Email.Trim(), Password);
            await _services.Api.LoginAsync(Email.Trim(), Password);
            await SignedInAsync();
        });
    }

    [RelayCommand]
    public void SignOut()
    {
        // Sign-out is synchronous and bypasses Run, so IsBusy is untouched.
        _services.Api.SignOut();
        DisplayName = "";
        IsEditing = false;
        Security.Reset();
        Message = null;
        Info = "Signed out.";
    }

    public override Task ActivateAsync()
    {
        // When signed out, nothing is loaded and a completed task is returned.
        if (!IsSignedIn) return Task.CompletedTask;
        return Run(async () =>
        {
            await LoadProfileAsync();
            await Security.LoadAsync();
        });
    }

    private async Task LoadProfileAsync()
    {
        var profile = await _services.Api.GetProfileAsync();
        Show(profile);
        Message = null;
    }

    private void Show(ProfileDto p)
    {
        DisplayName = p.DisplayName;
        Bio = p.Bio;
        NameChosen = p.NameChosen;
        // This gives "Member since" followed by the full month name and four-digit year, formatted
        // with the current culture.
        MemberSince = "Member since " + p.CreatedUtc.ToString("MMMM yyyy");
    }

    private async Task Run(Func<Task> action)
    {
        IsBusy = true;
        Message = null;
        // The reset-code step keeps its explanation on screen.
        if (SignInStep != "reset") Info = null;
        // Only ApiException is caught. Other exceptions still propagate, but finally resets IsBusy
        // either way.
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
