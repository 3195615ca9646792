/*
 * Handles the device side of the account window: enrolling this computer, revoking devices, and
 * choosing renewal plans or extra device seats. Each action runs inside Run, refreshes the account
 * summary from the server, then switches the view and sets the status message. PlanPicker and
 * UpgradePicker hold the combo boxes and labels for one purchase screen and reach back into the
 * form for the summary, config, session token and message label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra {
public sealed partial class AccountForm : Form {
  /// <summary>
  /// The summary is loaded first so that current shows whether this computer is already enrolled.
  /// It is loaded again after activation so the device list includes the new entry.
  /// </summary>
  async Task Add() {
    await LoadSummary();
    if (current != null) { message.Text = "Этот компьютер уже добавлен к вашему аккаунту."; return; }
    RequireProfileChange();
    Profile = current = await AccountEnrollment.Activate(Authentication, profileWritable);
    ProfileChanged = true;
    await LoadSummary();
    ShowAddDevice();
    message.Text = "Компьютер добавлен. Откройте «Подключение» и включите VPN.";
  }
  async void OnAdd() { await Run(Add); }
  async Task Upgrade() { await LoadSummary(); await LoadConfig(); ShowDeviceUpgrades(); message.Text = ""; }
  async void OnUpgrade() { await Run(Upgrade); }
  /// <summary>
  /// Only when own is true is the local store wiped and the profile cleared, and only after the
  /// server DELETE returns. The id is escaped because it becomes part of the request path.
  /// </summary>
  async void RemoveDevice(string id, string name, bool own) { if (MessageBox.Show(this, "Отозвать доступ устройства «" + name + "» и освободить место?", "Поток", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; await Run(async delegate { if (own) RequireProfileChange(); await AccountApi.Request("devices/" + Uri.EscapeDataString(id), "DELETE", null, session.Token); if (own) { LocalStore.Delete(); current = Profile = null; ProfileChanged = true; } await LoadSummary(); ShowDevices(); message.Text = "Устройство отключено. Место освобождено."; }); }

  private sealed class PlanPicker {
    public List<AccountPlan> plans;
    public ComboBox months;
    public ComboBox devices;
    public Label price;
    public Action selectDevices;
    public AccountForm form;
    /// <summary>
    /// Keeps the previously selected device count. If there was none, it takes the subscription's
    /// maxDevices, read with bounds 1 and 100. It then picks the first plan for this month count
    /// with at least that many devices: with preferred 3 and plans of 2 and 5 devices, 5 is chosen.
    /// With no such plan it falls back to the first item.
    /// </summary>
    public void FillDevices() {
      var previous = devices.SelectedItem as AccountPlan;
      devices.Items.Clear();
      int m = (int)months.SelectedItem;
      foreach (var plan in plans.Where(p => p.Months == m)) devices.Items.Add(plan);
      int preferred = previous == null ? 0 : previous.Devices;
      if (preferred == 0) { var subscription = AccountApi.Map(form.summary, "subscription"); if (subscription != null) preferred = AccountFeatures.Number(subscription, "maxDevices", 1, 100); }
      var match = plans.FirstOrDefault(p => p.Months == m && p.Devices >= preferred);
      devices.SelectedItem = match ?? devices.Items[0];
    }
    public void MonthsChanged(object s, EventArgs e) { selectDevices(); }
    public void DevicesChanged(object s, EventArgs e) {
      var plan = devices.SelectedItem as AccountPlan;
      if (plan != null) price.Text = plan.PriceRub.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " ₽ за продление\n+" + plan.Months + " мес. · " + plan.Devices + " устр.";
    }
    /// <summary>
    /// The amount is checked and the user confirms before any request is sent. The order id is read
    /// before the match check. The summary reload and account view run even when the server's order
    /// differs from the selection; CreateOrderAsync runs only when it matches.
    /// </summary>
    public async void Buy() {
      if (!form.PaymentsEnabled) { form.message.Text = "Оплата временно недоступна. Попробуйте позже."; return; }
      var selected = devices.SelectedItem as AccountPlan;
      if (selected == null) return;
      try { AccountFeatures.ValidateOrderAmount(form.config, selected.PriceRub); }
      catch (InvalidOperationException e) { form.message.Text = e.Message; return; }
      if (MessageBox.Show(form, "Тариф: " + selected.Months + " мес. · " + selected.Devices + " устр.\nИтого: " + selected.PriceRub + " ₽.\nОткрыть страницу оплаты?", "Поток — заказ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      await form.Run(async delegate {
        var response = await AccountApi.Request("orders", "POST", new { planId = selected.Id, amountRub = selected.PriceRub }, form.session.Token);
        var order = AccountApi.Map(response, "order");
        string orderId = AccountFeatures.OrderId(order);
        await form.LoadSummary();
        form.ShowAccount();
        if (!AccountFeatures.Matches(selected, order)) { form.message.Text = "Для этого тарифа уже есть заказ с другими условиями. Обновите тариф и проверьте сумму."; return; }
        await form.CreateOrderAsync(orderId);
      });
    }
  }

  private sealed partial class UpgradePicker {
    public ComboBox devices;
    public Label price;
    public Label terms;
    public AccountForm form;
    public void DevicesChanged(object s, EventArgs e) {
      var upgrade = devices.SelectedItem as AccountDeviceUpgrade;
      if (upgrade != null) {
        // Added seats are Devices minus FromDevices, so an upgrade from 3 to 5 shows "+2".
        price.Text = upgrade.PriceRub.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " ₽ — разовая доплата\n+" + (upgrade.Devices - upgrade.FromDevices) + " мест · всего " + upgrade.Devices + " устройств";
        terms.Text = "Срок не изменится: до " + AccountFeatures.Expiry(upgrade.ExpiresAt) + ".\nДоплата только за оставшееся время, пропорционально периоду 30 дней, с округлением вверх до рубля.";
      }
    }
    internal sealed partial class UpgradeOrder {
      public UpgradePicker picker;
      public AccountDeviceUpgrade selected;
    }
  }
}
}
