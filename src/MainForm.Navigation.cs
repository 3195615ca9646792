/*
 * Routes a section name to a page of the form, creating the support and account child forms on
 * first use and wiring account events back into this navigation. A navigating flag blocks re-entry
 * while pages switch. A post-login step tries automatic enrollment once, then refreshes the access
 * info.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra;

public sealed partial class MainForm : Form {
  private async Task NavigateSection(string section) {
    // Ignores the request while disposed, mid-navigation, busy, or while the account page is busy
    // and not refreshing navigation.
    if (IsDisposed || navigating || busy || embeddedAccount != null && embeddedAccount.IsBusy && !embeddedAccount.NavigationRefreshing) return;
    if (!preview && authentication == null) { ShowLoginGate(); return; }
    navigating = true;
    Task task = null;
    try {
      if (section == "connection") {
        RevealPage(connectionPage, section);
        connect.Focus();
        return;
      }
      if (section == "settings") {
        RevealPage(settingsPage, section);
        return;
      }
      if (section == "support") {
        if (embeddedSupport == null) {
          embeddedSupport = new SupportForm(authentication?.Session, preview, true) { Dock = DockStyle.Fill };
          supportPage.Controls.Add(embeddedSupport);
          embeddedSupport.Show();
        }
        RevealPage(supportPage, section);
        return;
      }
      if (embeddedAccount == null) {
        embeddedAccount = new AccountForm(profile, preview, CanChangeLocalProfile, false, authentication, StopOwnedForAccount, SignOutAccount, true) { Dock = DockStyle.Fill };
        embeddedAccount.SectionChanged += HighlightSection;
        // Account-initiated navigation re-enters this method without awaiting it.
        embeddedAccount.NavigateRequested += target => _ = NavigateSection(target);
        embeddedAccount.StateChanged += AccountPageChanged;
        if (!preview) embeddedAccount.NavigationLoader = embeddedAccount.LoadSummary;
        accountPage.Controls.Add(embeddedAccount);
        embeddedAccount.Show();
      }
      // "profile" highlights the settings entry.
      RevealPage(accountPage, section == "profile" ? "settings" : section);
      // The task is awaited only after finally clears navigating, so navigation during the load is
      // not blocked.
      task = embeddedAccount.OpenSection(section);
    } finally {
      navigating = false;
    }
    if (task != null) await task;
  }
  Task ShowSectionAsync(string section) => NavigateSection(section);
  async Task EnrollAfterLogin() {
    if (preview || autoEnrollmentAttempted || profileReadFailed || authentication == null || IsDisposed) return;
    // Set before any await, so a repeated call returns early.
    autoEnrollmentAttempted = true;
    if (NeedsAutomaticEnrollment(authentication, profile) && !HasConnection()) {
      await EnsureAccess(true);
    } else if (profile == null) {
      autoEnrollmentNote = "Проверьте подписку и свободные места.";
    }
    RenderAccessInfo();
  }
}
