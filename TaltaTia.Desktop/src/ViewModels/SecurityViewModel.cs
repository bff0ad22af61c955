/*
 * Backs the account security screen: each command drives one API call and records where the flow
 * is up to in a few observable fields that the view binds to. Nearly every server call goes
 * through Run, which sets IsBusy, clears the old Message and Info, and turns an ApiException into
 * Message. Email change and two-step sign-in are each tracked by a single stage string, and their
 * Is* properties are derived from it. LoadAsync copies the server's view of the account over those
 * stages, except screen-only stages the server cannot know about. Reset puts every field back to
 * its empty state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class SecurityViewModel : ViewModelBase
{
    /// <summary>
    /// Provides Api for every server call, plus DownloadsFolder and ShowInFolder for the export.
    /// </summary>
    private readonly AppServices services;
    public SecurityViewModel(AppServices services) { this.services = services; }

    [ObservableProperty] private bool isLoaded;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Message holds error text and Info holds success text. Run clears both before each call, so
    /// only the latest outcome is shown.
    /// </summary>
    [ObservableProperty] private string? message, info;

    /// <summary>The email the API handed back, shown under "Your email" - the part of the
    /// account you sign in with.</summary>
    [ObservableProperty] private string currentEmail = "";

    // An email change runs in two steps: the new address plus the password, then the code that
    // arrives at the new inbox. The account keeps its email until the code is confirmed.

    /// <summary>Where the email change is up to: "" idle, "form" asking for the new address and
    /// the password, "code" waiting for its code to arrive at the new inbox.</summary>
    /// <remarks>Everything else is derived from this, so there is one thing to reset rather than
    /// three flags to keep in step.</remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmailForm), nameof(IsEmailCode), nameof(IsEmailIdle))]
    private string emailStage = "";

    /// <summary>Nothing in progress: the way is open.</summary>
    public bool IsEmailIdle => EmailStage.Length == 0;
    /// <summary>Asking for the new address and the password.</summary>
    public bool IsEmailForm => EmailStage == "form";
    /// <summary>A code is in the new inbox, waiting to be typed.</summary>
    public bool IsEmailCode => EmailStage == "code";

    /// <summary>The address being moved to.</summary>
    [ObservableProperty] private string newEmail = "";
    /// <summary>The password that proves the change is the account holder's.</summary>
    [ObservableProperty] private string emailPassword = "";
    /// <summary>The code in the new inbox, typed on the second step of the change.</summary>
    [ObservableProperty] private string emailCode = "";
    /// <summary>The new address, shown back so the typist can see which inbox has the code.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmailCodePrompt))]
    private string emailSentTo = "";

    /// <summary>
    /// Recomputed whenever EmailSentTo changes, because that field notifies for it.
    /// </summary>
    public string EmailCodePrompt => $"We sent a code to {EmailSentTo}. Type it here to make that your email. Until then, nothing changes.";

    /// <summary>Why deleting the account is unavailable, as the API words it. Null when it works.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private string? deleteBlocker;

    /// <summary>Whether the API reported nothing that blocks deleting the account.</summary>
    public bool CanDelete => DeleteBlocker is null;

    /// <summary>
    /// Opens the delete panel. AskDelete and CancelDelete flip it and empty the three delete boxes
    /// each time.
    /// </summary>
    [ObservableProperty] private bool isDeleting;
    [ObservableProperty] private string deletePassword = "";

    /// <summary>The two-factor code, only sent when two-factor is on.</summary>
    [ObservableProperty] private string deleteCode = "";

    /// <summary>The word that must be typed, exactly, to confirm deleting the account.</summary>
    public const string DeleteWord = "DELETE";

    /// <summary>
    /// Compared after trimming against DeleteWord in DeleteAccountAsync; nothing is sent while it
    /// differs.
    /// </summary>
    [ObservableProperty] private string deleteConfirmWord = "";

    /// <summary>Raised once the account is gone, so the shell can put up the sign-in screen.</summary>
    public event EventHandler? AccountDeleted;

    /// <summary>Raised once the account's email has changed, so the shell can show the new one.</summary>
    public event EventHandler? EmailChanged;

    /// <summary>Whether the export panel, with its own password box, is open.</summary>
    [ObservableProperty] private bool isExporting;

    /// <summary>
    /// Sent with the download request, and cleared only once the file is saved, so a failed attempt
    /// keeps it for a retry.
    /// </summary>
    [ObservableProperty] private string exportPassword = "";

    /// <summary>The file the last export saved, which turns its Show button on.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportedFile))]
    private string? exportedFile;

    /// <summary>Whether an exported file is there for Show to find.</summary>
    public bool HasExportedFile => ExportedFile is not null;

    // ---- password (CurrentPassword / NewPassword / ConfirmNewPassword / IsChangingPassword) ----

    /// <summary>Whether the change-password form is shown (StartChangePassword/CancelChangePassword
    /// flip it).</summary>
    [ObservableProperty] private bool isChangingPassword;

    /// <summary>The current password, typed to prove it is still yours before anything changes.
    /// Cleared on a successful change.</summary>
    [ObservableProperty] private string currentPassword = "";

    /// <summary>The replacement password.</summary>
    [ObservableProperty] private string newPassword = "";

    /// <summary>Typed a second time to catch a mistype before the change is sent - checked here,
    /// since a straight mismatch is not worth a round trip.</summary>
    [ObservableProperty] private string confirmNewPassword = "";

    // ---- two-step sign-in ----

    /// <summary>Where two-step is up to: off, the setup screen, the new codes, or on.</summary>
    /// <remarks>Everything else is derived from this, so there is one thing to reset rather than
    /// several flags to keep in step.</remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOff), nameof(IsSetup), nameof(IsShowingCodes), nameof(IsOn),
        nameof(TwoFactorStatus))]
    private string stage = "off";

    /// <summary>
    /// Exactly one of these four is true for each of the stage values the code sets.
    /// </summary>
    public bool IsOff => Stage == "off";
    public bool IsSetup => Stage == "setup";
    public bool IsShowingCodes => Stage == "codes";
    public bool IsOn => Stage == "on";

    /// <summary>How many recovery codes are left, said out loud in TwoFactorStatus.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TwoFactorStatus))]
    private int recoveryCodesLeft;
    /// <summary>
    /// Worked example: with Stage "on" and RecoveryCodesLeft 1, this gives "On. 1 recovery code
    /// left."; with 3, it gives "On. 3 recovery codes left.". A Stage it does not recognise falls
    /// to the Off sentence.
    /// </summary>
    public string TwoFactorStatus => Stage switch
    {
        "on" when RecoveryCodesLeft == 1 => "On. 1 recovery code left.",
        "on" => $"On. {RecoveryCodesLeft} recovery codes left.",
        "codes" => "On.",
        "setup" => "Setting up. It isn't on until you enter a code below.",
        _ => "Off. Signing in needs only your password.",
    };

    /// <summary>The key as text: typeable for the device that cannot scan the QR.</summary>
    [ObservableProperty] private string? setupKey;

    /// <summary>
    /// The rendered QR for the setup key. It is set by StartSetupAsync and dropped on cancel, on
    /// enable and on Reset.
    /// </summary>
    [ObservableProperty] private Bitmap? qrCode;
    /// <summary>
    /// The authenticator code and password typed on the setup screen, both sent by EnableAsync.
    /// </summary>
    [ObservableProperty] private string setupCode = "";
    [ObservableProperty] private string setupPassword = "";

    /// <summary>The recovery codes, shown once.</summary>
    public ObservableCollection<string> RecoveryCodes { get; } = new();

    /// <summary>RecoveryCodes as one string, for copying.</summary>
    [ObservableProperty] private string recoveryCodesText = "";

    /// <summary>Which confirmation is open: "" none, "disable" or "codes".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfirming), nameof(ConfirmText))]
    private string confirming = "";

    /// <summary>
    /// True while a confirmation row is open; ConfirmText picks its sentence from the same field.
    /// </summary>
    public bool IsConfirming => Confirming.Length > 0;

    /// <summary>One sentence for the open confirmation.</summary>
    public string ConfirmText => Confirming == "disable"
        ? "Turn off two-step sign-in"
        : "Make new recovery codes (the old ones stop working)";

    // The password for the confirm row, which is shared by turning two-step off and making new
    // recovery codes.
    [ObservableProperty] private string confirmPassword = "";

    /// <summary>
    /// Shared wrapper for the commands' server calls. keepInfo lets a background refresh leave a
    /// success note in place. Only ApiException is turned into Message; any other exception leaves
    /// through the await after finally has reset IsBusy. Code after the await inside action is
    /// skipped on failure, which is how the commands avoid changing state when a call fails.
    /// </summary>
    private async Task Run(Func<Task> action, bool keepInfo = false)
    {
        IsBusy = true;
        Message = null;
        if (!keepInfo)
            Info = null;
        try
        {
            // If action returns early after setting Message itself, that text stays, because Run
            // clears Message only before the call.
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

    /// <summary>Reads the account's email, two-step state and delete blocker
    /// (GET /api/me/security).</summary>
    public async Task LoadAsync()
    {
        // Without a session there is nothing to read, and the screen stays unloaded.
        if (!services.Api.IsSignedIn)
            return; // nothing to read until somebody is in

        await Run(async () =>
        {
            var s = await services.Api.GetSecurityAsync();
            // The count is always taken from the server, even while Stage is left alone below.
            RecoveryCodesLeft = s.RecoveryCodesLeft;
            // Setup and the freshly shown codes are screen states the server doesn't know about,
            // so they are not overwritten by the status read.
            if (Stage is not "codes" and not "setup")
                Stage = s.TwoFactorEnabled ? "on" : "off";
            CurrentEmail = s.Email;
            DeleteBlocker = s.DeleteBlocker;

            // Restore an email change pending on the account, but only from idle: a change being
            // typed has nothing pending on the server yet.
            if (s.PendingEmail is { } sentTo && IsEmailIdle)
            {
                EmailSentTo = sentTo;
                EmailStage = "code";
            }
            // Pending cleared elsewhere while the code box is open: close it.
            else if (s.PendingEmail is null && IsEmailCode)
                EmailStage = "";

            // Reached only when the read succeeded, so a failed read leaves the screen marked as
            // not loaded.
            IsLoaded = true;
        }, keepInfo: true);
    }

    /// <summary>Back to a fresh, empty screen, for when the account is gone or another one has
    /// signed in on this client.</summary>
    public void Reset()
    {
        // Every field goes back to the value it starts with, so the next account sees nothing of
        // the last one.
        Stage = "off";
        IsChangingPassword = IsLoaded = IsDeleting = IsExporting = false;
        ExportPassword = "";
        ExportedFile = null;
        NewPassword = ConfirmNewPassword = CurrentPassword = SetupCode = SetupPassword = ConfirmPassword = Confirming = "";
        NewEmail = EmailPassword = EmailCode = EmailSentTo = "";
        EmailStage = "";
        CurrentEmail = "";
        DeleteConfirmWord = DeleteCode = DeletePassword = "";
        DeleteBlocker = null;
        // The collection is cleared in place rather than replaced, because the property has no
        // setter and the view stays bound to this instance.
        RecoveryCodes.Clear();
        RecoveryCodesText = "";
        QrCode = null;
        Info = Message = null;
    }

    // ---- Commands ----

    /// <summary>Opens the change-email form: the new address and the password to prove it.</summary>
    [RelayCommand]
    public void StartChangeEmail()
    {
        // Clears what an earlier attempt left behind so the form opens blank.
        NewEmail = EmailPassword = "";
        EmailStage = "form";
        Info = Message = null;
    }

    /// <summary>Abandons the email change, either before the code is sent or with one waiting.</summary>
    [RelayCommand]
    public async Task CancelChangeEmailAsync()
    {
        if (IsEmailCode) // nothing sent yet means there is nothing server-side to undo, and no call
            await Run(() => services.Api.CancelEmailChangeAsync());

        EmailStage = "";
        EmailPassword = EmailCode = NewEmail = "";
    }

    /// <summary>Sends the verification code to the new inbox.</summary>
    [RelayCommand]
    public async Task SendEmailCodeAsync()
    {
        await Run(async () =>
        {
            // The server returns the address it sent to, and that is what the prompt shows.
            var sentTo = await services.Api.StartEmailChangeAsync(NewEmail, EmailPassword);
            // The password box is emptied as soon as the request is answered.
            EmailSentTo = sentTo;
            EmailCode = EmailPassword = "";
            // Reached only on success; if the call fails, the stage stays "form" with both boxes
            // filled for another try.
            EmailStage = "code";
        });
    }

    /// <summary>Confirms the change with the code and leaves this session signed in under the
    /// new email.</summary>
    [RelayCommand]
    public async Task ConfirmEmailAsync()
    {
        await Run(async () =>
        {
            // The confirmed address comes back from the server and replaces CurrentEmail.
            CurrentEmail = await services.Api.ConfirmEmailChangeAsync(EmailCode);
            EmailStage = "";
            EmailCode = EmailSentTo = NewEmail = "";
            Info = $"Your email is now {CurrentEmail}: use it to sign in. Your other devices were signed out; this one stays signed in.";
            // Raised after the fields are cleared, so a handler that reads the view model sees the
            // finished state.
            EmailChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    // ----- Export my data (GET /api/me/data) -----

    /// <summary>Opens the export panel with an empty verification box.</summary>
    [RelayCommand]
    public void AskExport()
    {
        // Opening always starts with an empty password box.
        ExportPassword = "";
        IsExporting = true;
        Message = Info = null;
    }

    /// <summary>Closes the panel without saving anything.</summary>
    [RelayCommand]
    public void CancelExport()
    {
        IsExporting = false;
        ExportPassword = "";
        Message = null;
    }

    /// <summary>
    /// Fetches the archive with the export password, writes it to the downloads folder, then
    /// records the saved path so ShowExport can open it. A download failure surfaces through Run; a
    /// save failure is reported here with the folder path.
    /// </summary>
    [RelayCommand]
    public async Task ExportAsync()
    {
        await Run(async () =>
        {
            // Two steps - fetch, then write - and only the write runs on a worker thread.
            byte[] zip = await services.Api.DownloadMyDataAsync(ExportPassword);
            string path;
            try
            {
                // The save gets the folder, the bytes and the current local time, and returns the
                // full path it wrote. The await comes back on the calling context, so the property
                // changes below happen where the command was invoked.
                path = await Task.Run(() => DataExportFile.Save(services.DownloadsFolder, zip, DateTime.Now));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Say where the copy would have gone rather than just failing.
                Message = $"Couldn't save the file in {services.DownloadsFolder}: {ex.Message}";
                // Returning from the lambda ends Run normally, so this Message stays up and the
                // panel stays open.
                return;
            }

            // The password is cleared the moment it has done its job.
            ExportPassword = "";
            IsExporting = false;
            ExportedFile = path;
            // Only the file name is shown, since the folder is already named in the sentence.
            Info = $"Saved {Path.GetFileName(path)} in your Downloads folder. It has your chats and purchases in it: keep it somewhere private.";
        });
    }

    /// <summary>Shows the exported file in its folder.</summary>
    [RelayCommand]
    public void ShowExport()
    {
        // Does nothing until an export has succeeded.
        if (ExportedFile is { } path)
            services.ShowInFolder(path);
    }

    /// <summary>
    /// Opens the delete panel with every box blank and any old messages cleared.
    /// </summary>
    [RelayCommand]
    public void AskDelete()
    {
        // A half-typed confirmation carried over from the last visit would be a trap.
        DeleteCode = DeleteConfirmWord = DeletePassword = "";
        IsDeleting = true;
        Message = Info = null;
    }

    /// <summary>
    /// Closes the panel and empties the boxes, so nothing typed lingers.
    /// </summary>
    [RelayCommand]
    public void CancelDelete()
    {
        IsDeleting = false;
        DeleteCode = DeleteConfirmWord = DeletePassword = "";
        Message = null;
    }

    /// <summary>Deletes the account once the confirmation word is typed, then signs this client out.</summary>
    [RelayCommand]
    public async Task DeleteAccountAsync()
    {
        // Ordinal and case-sensitive: the box asks for exactly this word.
        if (!string.Equals(DeleteConfirmWord.Trim(), DeleteWord, StringComparison.Ordinal))
        {
            Message = $"Type {DeleteWord} in capitals to confirm.";
            return;
        }

        // Run swallows an ApiException, so this flag is the only way to tell afterwards whether
        // the delete went through.
        var deleted = false;
        await Run(async () =>
        {
            // The two-factor code is only sent when two-step is on, as it already is while the new
            // recovery codes are shown.
            await services.Api.DeleteAccountAsync(DeletePassword, IsOn || IsShowingCodes ? DeleteCode : null);
            deleted = true;
        });
        // On failure the panel stays open with its fields intact.
        if (!deleted)
            return; // Run already put the reason up

        // The reset comes before the event, so the shell finds an empty screen when it switches to
        // sign-in.
        Reset();
        AccountDeleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens the change-password form. Cleared each time, so the form starts blank.</summary>
    [RelayCommand]
    public void StartChangePassword()
    {
        NewPassword = ConfirmNewPassword = CurrentPassword = "";
        IsChangingPassword = true;
        Message = Info = null;
    }

    /// <summary>Closes the form, leaving the account untouched.</summary>
    [RelayCommand]
    public void CancelChangePassword() => IsChangingPassword = false;

    /// <summary>Sends the change to the server, which signs out the account's other sessions
    /// while this one stays in.</summary>
    [RelayCommand]
    public async Task SavePasswordAsync()
    {
        // The match check sits inside Run so that Run has already cleared the old Message and Info
        // before the mismatch text is set.
        await Run(async () =>
        {
            // Checked client-side before the round trip, which would only say the same thing more
            // slowly.
            if (NewPassword != ConfirmNewPassword)
            {
                Message = "The two new passwords don't match.";
                // Returning here sends nothing, and the form stays open with what was typed.
                return;
            }

            // If the server rejects the change, the lines below are skipped and all three boxes
            // keep their contents.
            await services.Api.ChangePasswordAsync(CurrentPassword, NewPassword);

            // Cleared here too, not only on cancel: these are live credentials.
            NewPassword = ConfirmNewPassword = CurrentPassword = "";
            IsChangingPassword = false;

            Info = "Password changed. Your other devices were signed out; this one stays signed in.";
        });
    }

    /// <summary>Signs out the account's other sessions, keeping this one.</summary>
    [RelayCommand]
    public async Task SignOutOthersAsync()
    {
        await Run(async () =>
        {
            await services.Api.SignOutOtherDevicesAsync();
            // Run has cleared Info before the call, so this note appears only on success.
            Info = "Your other devices were signed out (within 30 seconds). This one stays signed in.";
        });
    }

    /// <summary>
    /// Asks the server for a new shared key, shows it as text and as a QR code, and moves to the
    /// setup stage. A failure leaves the stage where it was.
    /// </summary>
    [RelayCommand]
    public async Task StartSetupAsync()
    {
        await Run(async () =>
        {
            var setup = await services.Api.StartTwoFactorSetupAsync();
            SetupKey = setup.SharedKey;
            QrCode = Qr(setup.OtpAuthUri);
            SetupCode = SetupPassword = "";
            Stage = "setup";
        });
    }

    /// <summary>
    /// Local only: no server call is made, and the stage returns to off.
    /// </summary>
    [RelayCommand]
    public void CancelSetup()
    {
        Stage = "off";
        QrCode = null;
        SetupCode = SetupPassword = SetupKey = "";
        Message = null;
    }

    /// <summary>
    /// Sends the authenticator code and password. On success the recovery codes come back and are
    /// shown; on failure the stage stays "setup" with the QR in place for another try.
    /// </summary>
    [RelayCommand]
    public async Task EnableAsync()
    {
        await Run(async () =>
        {
            IReadOnlyList<string> codes = await services.Api.EnableTwoFactorAsync(SetupCode, SetupPassword);
            ShowCodes(codes);
            // The key and its QR are dropped once setup is done, so they do not stay on screen
            // after use.
            QrCode = null;
            SetupCode = SetupPassword = SetupKey = "";
            Stage = "codes";
            Info = "Two-step sign-in is on. Your other devices were signed out.";
        });
    }

    /// <summary>"I've saved them": clears the shown codes and re-reads the account's state.</summary>
    [RelayCommand]
    public async Task DoneWithCodesAsync()
    {
        // Cleared before the reload, so the one-time codes are not left on screen.
        RecoveryCodes.Clear();
        RecoveryCodesText = "";
        Stage = "on"; // before LoadAsync, so the read is not held back by the codes screen
        Info = null;
        // LoadAsync passes keepInfo, but Info has just been set to null, so the screen comes back
        // without a message.
        await LoadAsync();
    }

    [RelayCommand]
    public void AskDisable()
    {
        // The password box is shared with AskNewCodes, so each opening empties it.
        Confirming = "disable";
        ConfirmPassword = "";
        Message = Info = null;
    }

    [RelayCommand]
    public void AskNewCodes()
    {
        Confirming = "codes";
        ConfirmPassword = "";
        Message = Info = null;
    }

    /// <summary>
    /// Closes the confirm row without a server call.
    /// </summary>
    [RelayCommand]
    public void CancelConfirm()
    {
        Confirming = "";
        ConfirmPassword = "";
    }

    /// <summary>Runs whichever confirmation is open - turn two-step off, or make new recovery
    /// codes.</summary>
    [RelayCommand]
    public async Task ConfirmAsync()
    {
        await Run(async () =>
        {
            // Any value other than "disable" is treated as the request for new recovery codes.
            if (Confirming == "disable")
            {
                await services.Api.DisableTwoFactorAsync(ConfirmPassword);
                Stage = "off";
                // Zeroed locally so the status sentence is right before any reload.
                RecoveryCodesLeft = 0;
                Info = "Two-step sign-in is off.";
            }
            else
            {
                ShowCodes(await services.Api.NewRecoveryCodesAsync(ConfirmPassword));
                Stage = "codes";
                Info = "New recovery codes. The old ones no longer work.";
            }
            // Reached only on success; a failed call leaves the row open with its password for a
            // retry.
            Confirming = "";
            ConfirmPassword = "";
        });
    }

    /// <summary>
    /// Fills the list and its copy text from the same codes. Clearing first means a second batch
    /// replaces the first rather than adding to it.
    /// </summary>
    private void ShowCodes(IReadOnlyList<string> codes)
    {
        RecoveryCodes.Clear();
        foreach (var c in codes)
        {
            RecoveryCodes.Add(c);
        }

        // Kept together with the collection so the copied text matches what is shown.
        RecoveryCodesText = string.Join(Environment.NewLine, codes);
    }

    /// <summary>Renders the text as a QR code image.</summary>
    internal static Bitmap Qr(string text)
    {
        // Decodes the PNG bytes from QrPng into an Avalonia bitmap. The memory stream is disposed
        // when this method returns.
        using var stream = new MemoryStream(QrPng(text));
        return new Bitmap(stream);
    }

    /// <summary>The PNG bytes behind Qr: black on white, with quiet zones.</summary>
    internal static byte[] QrPng(string text)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M, the QR standard's medium level, which recovers roughly 15% of
        // damaged codewords.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Six pixels per module, drawn as opaque black on opaque white (RGBA byte arrays), with
        // the quiet-zone border included so scanners can find the code's edges.
        return new PngByteQRCode(data).GetGraphic(6, new byte[] { 0, 0, 0, 255 },
            new byte[] { 255, 255, 255, 255 }, drawQuietZones: true);
    }
}
