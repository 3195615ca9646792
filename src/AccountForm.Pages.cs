using System; using System.Drawing; using System.Windows.Forms; using System.Net.Http; using System.Net.Http.Headers; using System.Collections.Generic; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using System.IO;
namespace Quaratra { public sealed partial class AccountForm : Form {
#if STALE_COPY
/// <summary>
/// A fully active engine closes the window right after refresh, and no account view is shown.
/// </summary>
async Task LoadSummary(){ try{ var authenticated=await AccountApi.Authenticate(session,current==null?"":AccountApi.Device(current),true); await ApplySummary(authenticated); if(Engine.FullActive){Close();return;} message.Text=""; }catch(Exception ex){ message.Text="Не удалось получить данные аккаунта. "+ex.Message; if(summary==null)ShowAccount(); EndProgress(); } }
/// <summary>
/// The previous config is kept when the server sends no config JSON.
/// </summary>
async Task ApplySummary(AuthenticatedAccount refreshed){ session=refreshed.Session; summary=refreshed.Summary; if(!string.IsNullOrEmpty(refreshed.ConfigJson))config=AccountFeatures.ParseConfig(refreshed.ConfigJson); }
#endif
bool PaymentsEnabled{get{return AccountFeatures.PaymentMethods(config).Count>0;}}
/// <summary>
/// With no local device profile, the account is treated as the current one, so the "other access"
/// warnings stay hidden.
/// </summary>
bool IsCurrentAccount{get{return current==null||AccountApi.OwnsDevice(summary,current);}}
/// <summary>
/// Free seats are clamped at zero. With 3 used and a maximum of 2, the text shows "3 из 2 ·
/// свободно 0" and no negative count.
/// </summary>
string SubscriptionText(){ var subscription=AccountApi.Map(summary,"subscription"); if(subscription==null)return "Активного доступа пока нет. Выберите тариф."; int used=AccountFeatures.Number(subscription,"usedDevices",0,100),max=AccountFeatures.Number(subscription,"maxDevices",1,100); return (AccountApi.Flag(subscription,"active")?"Доступ до: ":"Срок доступа завершён: ")+AccountFeatures.Expiry(AccountApi.Text(subscription,"expiresAt"))+"\nУстройств: "+used+" из "+max+" · свободно "+Math.Max(0,max-used); }
void ShowAccount(){ if(embedded){ShowSubscription();return;}
 Reset(); Label(session.Email,0,30); Label(SubscriptionText(),40,60); int y=108;
 if(!IsCurrentAccount){ Label("На этом ПК сохранён другой доступ. Покупка для аккаунта не заменит его автоматически.",y,45); y+=51; }
 Button("Подключить новое устройство",y,true,ShowAddDevice); y+=50;
 Button("Продлить подписку",y,false,()=>ChangeDevicesClick(null,EventArgs.Empty)); y+=50;
 Button("Добавить места для устройств",y,false,OnUpgrade); y+=50;
 Button("Мои устройства",y,false,RefreshDevices); y+=50;
 Button("Написать в поддержку",y,false,()=>{using(var support=new SupportForm(session,preview,false))support.ShowDialog(this);}); y+=50;
 Button("Обновить данные",y,false,RefreshAccount); y+=50;
#if STALE_COPY
 Button("Выйти из аккаунта",y,false,async()=>{ try{ if(!busy){ await LogOut(); return; } if(!preview&&AccountSessionStore.Load()==null)new LauncherOptions{AccountEmail=""}.Save(); Close(); }catch(Exception ex){ message.Text=ex.Message; } });
#else
 Button("Выйти из аккаунта",y,false,async()=>{ try{ if(!busy){ await LogOut(); return; } Close(); }catch(Exception ex){ message.Text=ex.Message; } });
#endif
}
void ShowSubscription(){ Heading("subscription","Ваша подписка","Срок доступа и места для устройств — в одном разделе."); Reset(); var card=new RoundedCard{Location=Point.Empty,Size=new Size(ContentWidth,150)}; card.Controls.Add(MainForm.Label(session==null?"ПОТОК · ВАШ ДОСТУП":session.Email,22,18,ContentWidth-44,25,10,Theme.Accent,FontStyle.Bold)); card.Controls.Add(MainForm.Label(SubscriptionText(),22,54,ContentWidth-44,72,15,Color.White,FontStyle.Bold)); content.Controls.Add(card); Label("ПРОДЛЕНИЕ",174,25); Label("Добавьте месяцы к действующему сроку. Все оплаченные дни сохранятся.",205,43); Button("Продлить подписку",252,true,()=>ChangeDevicesClick(null,EventArgs.Empty)); Label("БОЛЬШЕ УСТРОЙСТВ",324,25); Label("Увеличьте число мест с доплатой только за оставшийся срок.",356,43); Button("Добавить места для устройств",401,false,OnUpgrade); }
void ShowProfileSettings(){ Heading("settings","Ваш аккаунт","Данные аккаунта и безопасный выход."); Reset(); var email=Label(session==null?"":session.Email,5,38); email.Font=new Font("Segoe UI",16f,FontStyle.Bold); email.ForeColor=Color.White; Label(SubscriptionText(),62,68); Label("При выходе Поток отключит VPN и удалит данные этого аккаунта с компьютера.",168,65); Button("Выйти из аккаунта",249,false,async()=>{ try{ if(!busy){ await LogOut(); return; } Close(); }catch(Exception ex){ message.Text=ex.Message; } }); Button("Назад к настройкам",312,false,()=>{ if(NavigateRequested!=null)NavigateRequested("settings"); else ShowAccount(); }); }
void ShowAddDevice(){ Heading("devices","Добавить устройство","Один аккаунт — на всех ваших устройствах."); Reset(); Label("ДОБАВИТЬ УСТРОЙСТВО",0,25); Label(SubscriptionText(),34,58); Label("На другом ПК или Android установите Поток и войдите в этот же аккаунт. Устройство автоматически займёт свободное место подписки.",102,65);
#if STALE_COPY
 Button(current==null?"Активировать этот компьютер":"Проверить доступ компьютера",180,true,async()=>{
 // The imported profile becomes current before the refresh. If the refresh fails, the file stays
 // in use and only the message reports the failure.
 if(current==null){ var imported=ImportForm.Show(this,preview); if(imported!=null){ current=imported; try{ var refreshed=await AccountApi.Authenticate(session,AccountApi.Device(current),true); await ApplySummary(refreshed); }catch(Exception ex){ message.Text="Файл добавлен, но данные аккаунта пока не обновились. "+ex.Message; return; } } if(current==null)return; } message.Text=current==null?"Обновляю доступ устройства...":"Проверяю доступ компьютера...";
 // A failed client-config fetch is ignored, so setup goes ahead with the config already loaded.
 try{ var refreshed=await AccountApi.Authenticate(session,AccountApi.Device(current),true); await ApplySummary(refreshed); if(AccountApi.OwnsDevice(summary,current)){ try{ config=await AccountApi.FetchClientConfigVerified(AccountApi.CheckoutHost,await Engine.ConfigAsync()); }catch{} ShowSupportedDeviceSetup(true); }else{ message.Text="Добавлен другой компьютер. Данные других устройств не были перезаписаны."; ShowAccount(); } }
 catch(Exception ex){ message.Text="Не удалось обновить устройство. "+ex.Message; }
});
#else
 Button(current==null?"Активировать этот компьютер":"Проверить доступ компьютера",180,true,OnAdd);
#endif
Button("Увеличить число устройств",235,false,OnUpgrade); Button("Назад",290,false,()=>{ShowAccount();message.Text="";}); }
/// <summary>
/// Revoked devices are hidden, and "free seats" comes from the summary, not from this list.
/// </summary>
void ShowDevices(){ Heading("devices","Ваши устройства","Управляйте подключениями и свободными местами."); Reset(); Label("МОИ УСТРОЙСТВА",0,25); Label(SubscriptionText(),34,62); Button("Добавить устройство",108,true,ShowAddDevice); int y=167; var devices=AccountFeatures.Items(summary,"devices").Where(d=>!AccountApi.Flag(d,"revoked")).ToList(); if(devices.Count==0){Label("Устройств пока нет.",y,35);y+=45;} foreach(var d in devices){ var id=AccountApi.Text(d,"id"); var n=AccountApi.Text(d,"name"); var own=current!=null&&id==current.DeviceId; Label((n==""?"Устройство":n)+(own?" · этот компьютер":""),y,25); y+=29; Label(AccountApi.Text(d,"platform")+" · добавлено "+AccountFeatures.Expiry(AccountApi.Text(d,"createdAt")),y,25); y+=30;
#if STALE_COPY
 Button("Отключить устройство",y,false,async()=>{ if(own){message.Text="Сначала остановите доступ этого компьютера.";return;} busy=true; try{ var refreshed=await AccountApi.RevokeDevice(session,id); await ApplySummary(refreshed); ShowDevices(); message.Text="Устройство отключено."; }catch(Exception ex){message.Text=ex.Message;}finally{busy=false;} });
#else
 Button("Отключить устройство",y,false,()=>RemoveDevice(id,n,own));
#endif
 y+=62; } Button("Назад",y,false,()=>{ShowAccount();message.Text="";}); }
void ShowPlans(){ Heading("subscription","Продлить подписку","Оплата СБП или картой · продление автоматически."); Reset();
 Label("ПРОДЛИТЬ ПОДПИСКУ",0,25); var policy=AccountFeatures.PurchasePolicy(summary); var plans=AccountFeatures.RenewalPlans(config,summary);
 if(plans.Count==0){ Label("Подходящих тарифов пока нет. Напишите в поддержку — ваш текущий доступ сохранён.",44,75); Button("Назад",140,false,()=>ShowAccount()); return; }
 Label("На сколько месяцев продлить",36,25); var durations=Choice(66); foreach(var m in plans.Select(p=>p.Months).Distinct())durations.Items.Add(m);
 Label(policy.RenewalDevicesOnly?"Устройства сохранятся":"Общее количество устройств · минимум "+policy.MinimumDevices,112,25); var devicesBox=Choice(142); var price=Label("",198,58); price.Font=new Font("Segoe UI",15f,FontStyle.Bold);price.ForeColor=Color.White;
 Label("Новый срок добавится к оставшемуся. Количество устройств уменьшить нельзя. Для дополнительных мест используйте «Добавить места для устройств».",265,72);
 if(!IsCurrentAccount){Label("Оплата продлит аккаунт. Отдельный доступ этого ПК останется прежним.",346,48);}
#if STALE_COPY
 Action selectDevices=delegate{
   // Device options are rebuilt for each duration, sorted by device count, so that index 0 is
   // always the smallest plan for that term.
   var selected=(int)durations.SelectedItem; var options=plans.Where(p=>p.Months==selected).OrderBy(p=>p.Devices).ToList(); devicesBox.Items.Clear(); foreach(var p in options)devicesBox.Items.Add(p);
   // If devices are not locked to the renewal count, the second assignment replaces the first. It
   // picks the cheapest option that meets the minimum, or the largest option if none does. With
   // options of 1, 3 and 5 devices and a minimum of 2, it selects 3; with a minimum of 6, it
   // selects 5.
   devicesBox.SelectedItem=policy.RenewalDevicesOnly?options.FirstOrDefault(p=>p.Devices==policy.RenewalDevices)??options[0]:devicesBox.Items[0]; if(!policy.RenewalDevicesOnly)devicesBox.SelectedItem=options.FirstOrDefault(p=>p.Devices>=policy.MinimumDevices)??options[options.Count-1]; };
#else
 var picker=new PlanPicker{plans=plans,months=durations,devices=devicesBox,price=price,form=this}; picker.selectDevices=picker.FillDevices;
#endif
#if STALE_COPY
 durations.SelectedIndexChanged+=(s,e)=>selectDevices(); devicesBox.SelectedIndexChanged+=(s,e)=>{ var p=devicesBox.SelectedItem as AccountPlan; if(p!=null)price.Text=AccountFeatures.RubText(p.PriceMinor); };
#else
 durations.SelectedIndexChanged+=picker.MonthsChanged; devicesBox.SelectedIndexChanged+=picker.DevicesChanged;
#endif
 // Both handlers are attached before this assignment, so setting the duration fills the device
 // list and the price at once. If the policy's month count is not offered, the first duration is
 // used.
 durations.SelectedItem=durations.Items.Contains(policy.RenewalMonths)?policy.RenewalMonths:durations.Items[0]; devicesBox.Enabled=!policy.RenewalDevicesOnly;
#if STALE_COPY
 Button(PaymentsEnabled?"Продлить — выбрать оплату":"Оплата временно недоступна",IsCurrentAccount?348:402,true,async delegate{ var plan=devicesBox.SelectedItem as AccountPlan; if(plan==null){message.Text="Тарифы загружаются.";return;} busy=true; message.Text="Готовлю продление...";
  // A fresh key is made on every click, and the same key and idempotency string go to both the
  // recovery call and the create call. An unfinished renewal for this request is picked up first,
  // so a repeated click should not open a second order.
  try{var a=AccountApi.CheckoutHost; string key=Guid.NewGuid().ToString("N"),feature="account-renewal",planId=plan.Id,idem="account-renewal-"+key; var quote=await AccountApi.Quote(session,a,feature,planId,null); var requestText=AccountFeatures.QuoteJson(feature,planId,null); await AccountApi.RecoverRenewalOrder(session,a,feature,requestText,quote.ExpectedAmountMinor,key,idem); var response=await AccountApi.CreateVerified(session,a,feature,planId,null,quote.ExpectedAmountMinor,key,idem); var order=AccountFeatures.Map(response,"order")??response; var id=AccountFeatures.Text(order,"id"); if(id.Length==0)throw new Exception("Продление не создано."); message.Text="";busy=false;await PayOrder(id);}catch(Exception ex){message.Text=ex.Message+" Доступ не изменён.";}finally{busy=false;}});
#else
 Button(PaymentsEnabled?"Продлить — выбрать оплату":"Оплата временно недоступна",IsCurrentAccount?348:402,true,picker.Buy);
#endif
 Button("Назад",IsCurrentAccount?403:458,false,()=>{ShowAccount();message.Text="";});
}
void ShowDeviceUpgrades(){ Heading("subscription","Больше устройств","Добавьте места, сохранив дату окончания подписки."); Reset(); Label(session==null?"ДОБАВИТЬ УСТРОЙСТВА":session.Email,0,25); Label(SubscriptionText(),35,62);
 var policy=AccountFeatures.PurchasePolicy(summary); var upgrades=policy.Upgrades; if(upgrades.Count==0){var subscription=AccountApi.Map(summary,"subscription");var needsPlan=subscription==null||!AccountApi.Flag(subscription,"active")||AccountApi.Flag(subscription,"trial");Label(needsPlan?"Сначала выберите или продлите платный тариф. Можно сохранить число устройств или выбрать больше.":"Сейчас нет предложений для увеличения числа устройств. Напишите в поддержку.",112,78);if(needsPlan)Button("Выбрать срок и устройства",210,true,()=>ShowPlans());Button("Назад",needsPlan?265:210,false,()=>{ShowAccount();message.Text="";});return;}
 Label("Сколько мест добавить",111,25); var devices=Choice(143); foreach(var upgrade in upgrades)devices.Items.Add(upgrade); var price=Label("",200,58);price.Font=new Font("Segoe UI",15f,FontStyle.Bold);price.ForeColor=Color.White; var terms=Label("",266,96); upgradePicker=new UpgradePicker{devices=devices,price=price,terms=terms,form=this};
#if STALE_COPY
 devices.SelectedIndexChanged+=delegate{var upgrade=devices.SelectedItem as AccountDeviceUpgrade; if(upgrade==null)return; price.Text=AccountFeatures.RubText(upgrade.PriceMinor); terms.Text="+"+upgrade.AdditionalDevices+" · "+(upgrade.CapacityToDate==null?"до конца срока":"до "+AccountFeatures.Expiry(upgrade.CapacityToDate));};devices.SelectedIndex=0;
#else
 devices.SelectedIndexChanged+=upgradePicker.DevicesChanged;devices.SelectedIndex=0;
#endif
#if STALE_COPY
 Button(PaymentsEnabled?"Добавить — выбрать оплату":"Оплата временно недоступна",372,true,async delegate{var upgrade=devices.SelectedItem as AccountDeviceUpgrade; if(upgrade==null){message.Text="Предложение загружается.";return;} busy=true;message.Text="Готовлю увеличение числа устройств...";
  // The access transition is checked before any checkout request, so an invalid running state
  // throws here and no quote or order is made.
  try{AccessReconciler.AssertTransition(Engine.ClaimedAccess(),AccountApi.OwnsDevice(summary,current)&&Engine.Status().Running);var a=AccountApi.CheckoutHost;string key=Guid.NewGuid().ToString("N");var feature="account-device-upgrade";var requestText=AccountFeatures.UpgradeQuoteJson(feature,upgrade.AdditionalDevices,key);var quote=await AccountApi.Quote(session,a,feature,null,null,upgrade.AdditionalDevices); await AccountApi.RecoverRenewalOrder(session,a,feature,requestText,quote.ExpectedAmountMinor,key,"device-upgrade-"+key);var response=await AccountApi.CreateVerified(session,a,feature,null,null,quote.ExpectedAmountMinor,key,"device-upgrade-"+key,upgrade.AdditionalDevices);var order=AccountFeatures.Map(response,"order")??response;var id=AccountFeatures.Text(order,"id");if(id.Length==0)throw new Exception("Создание назначения оплаты не подтверждено.");message.Text="";busy=false;await PayOrder(id);}catch(Exception ex){message.Text="Увеличение не завершено. "+ex.Message;}finally{busy=false;}});
#else
 Button(PaymentsEnabled?"Добавить — выбрать оплату":"Оплата временно недоступна",372,true,()=>MorePlaces(null,EventArgs.Empty));
#endif
#if STALE_COPY
 Button("Обновить расчёт",427,false,async()=>{try{busy=true;message.Text="Прочитано в "+DateTime.Now.ToString("HH:mm")+".";}catch(Exception ex){message.Text="Данные ещё не обновлены. "+ex.Message;}finally{busy=false;}});
#else
 Button("Обновить расчёт",427,false,()=>RefreshPrices(null,EventArgs.Empty));
#endif
 Button("Назад",482,false,()=>{ShowAccount();message.Text="";});
}
#if STALE_COPY
async Task PayOrder(string id){ if(busy)return;
 busy=true; message.Text=preview?"Открываю способы оплаты...":"Проверяю оплату, обновляю доступ и подключаю VPN...";
 try{ string status=await AccountApi.PollOrderAsync(session,AccountApi.CheckoutHost,id,CancellationToken.None); AuthenticatedAccount refreshed=await AccountApi.Authenticate(session,current==null?"":AccountApi.Device(current),true); await ApplySummary(refreshed); ShowAccount(); message.Text="Доступ обновлён.";}catch(Exception ex){message.Text=ex.Message+" Повторная проверка по тому же назначению не создаст новый платёж.";}finally{busy=false;}
}
#endif
static bool CanChangeProfileNow(){return !Engine.FullActive&&AccountPolicy.CanChangeProfile(Engine.Status());}
/// <summary>
/// Closing is refused while any operation holds busy, so async work cannot lose its window
/// mid-request.
/// </summary>
void OnFormClosingBusy(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;}
void OnResetControlsChanged(object s,EventArgs e){RefreshResetControls();}
#if STALE_COPY
/// <summary>
/// Order matters here: system networking is restored first, then the saved session is cleared, then
/// the device is unregistered, and only then are the launcher options and network profile blanked.
/// A failure at any step leaves the form open with the account view.
/// </summary>
async Task LogOut(){ if(Engine.FullActive){Close();return;} if(current==null){ShowAccount();return;} var runtime=Engine.Status(); if(!AccountPolicy.CanChangeProfile(runtime)){ShowSubscription();return;} message.Text=AccountPolicy.AccountExit(runtime)+" После отключения выход будет выполнен автоматически на этом же устройстве."; busy=true; try{ await Engine.RestoreSystemAsync(); AccountSessionStore.Clear(); await AccountApi.UnregisterCurrentDevice(session,AccountApi.Device(current)); new LauncherOptions{AccountEmail="",AccountLoginCompleted=false}.Save(); new NetworkProfileStore().Save(NetworkProfile.Blank()); Close(); }catch(Exception ex){ message.Text="Выход не завершён. "+ex.Message; ShowAccount(); EndProgress(); } }
/// <summary>
/// Unlike LogOut, a failed unregister is ignored here, so local data is still wiped once system
/// restore and session clearing have worked.
/// </summary>
async Task LogOutWithPqCheck(){ if(Engine.FullActive){Close();return;} if(current==null){ShowAccount();return;} message.Text="Проверяю непрерывный PQ-режим перед отключением VPN..."; busy=true; ProgressBar.Visible=true; ProgressBar.Marquee=true; try{ await Engine.RestoreSystemAsync(); AccountSessionStore.Clear(); }catch(Exception ex){ message.Text="Выход остановлен. "+ex.Message; ShowAccount(); ProgressBar.Visible=false; ProgressBar.Marquee=false; busy=false; return; } try{ await AccountApi.UnregisterCurrentDevice(session,AccountApi.Device(current)); }catch{} new LauncherOptions{AccountEmail="",AccountLoginCompleted=false}.Save(); new NetworkProfileStore().Save(NetworkProfile.Blank()); Close(); }
/// <summary>
/// The profile is saved locally before registering, so a failed registration still leaves it on
/// disk. The message tells the user not to add it again.
/// </summary>
async Task AddDeviceFromImport(){ busy=true; message.Text="Добавляю устройство в аккаунт..."; try{ var profile=ImportForm.Show(this,preview); if(profile==null){busy=false;ShowAccount();return;} profile.DeviceName=Environment.MachineName; new ProfileStore().Save(profile); var refreshed=await AccountApi.RegisterDevice(session,profile); session=refreshed.Session; summary=refreshed.Summary; if(!string.IsNullOrEmpty(refreshed.ConfigJson))config=AccountFeatures.ParseConfig(refreshed.ConfigJson); current=profile; new LauncherOptions{AccountEmail=session.Email,EndpointKey=EndpointFingerprint.ForProfile(profile)}.Save(); message.Text="";ShowAccount(); }catch(Exception ex){message.Text=ex.Message+"\nВернитесь к странице аккаунта и обновите данные: сохранённое устройство не нужно добавлять вручную.";ShowAccount();}finally{busy=false;} }
async Task RefreshSummary(){busy=true;try{summary=await AccountApi.AuthenticatedSummary(session);ShowAccount();message.Text="Данные обновлены.";}catch(Exception ex){message.Text=ex.Message;}finally{busy=false;}}
async Task InstallCoreFromFile(){ busy=true;message.Text="Устанавливаю «"+Path.GetFileName(path)+"»..."; try{ await Engine.InstallCoreFromFileAsync(path);Close();}catch(Exception ex){message.Text=ex.Message;}finally{busy=false;} }
async Task SignIn(){ busy=true;message.Text=first?"Создаю аккаунт и проверяю условия доступа...":"Сначала проверяю связь, затем выполняю вход..."; try{ var reconnectExpected=await Engine.ReconnectConfirmExpectedAsync();Engine.AssertAccessAction("account-authentication",reconnectExpected);
 // Full-network mode is torn down before any account request, so sign-in traffic does not go
 // through the tunnel being replaced.
 var loginRuntime=Engine.Status(); if(loginRuntime.FullNetwork){AccessReconciler.AssertTransition(Engine.ClaimedAccess(),false); await Engine.RestoreSystemAsync();} Diagnostics.Write("Вход в аккаунт: перед обращением к серверу завершение Xray/TUN и системного прокси ваызлвпн процесса");
 // Sign-in goes ahead only if the probe reports a single approved exit; otherwise it throws before
 // any credentials are sent.
 if(current!=null)See.Position="Проверяю связь с аккаунтом через выбранный маршрут…";else MessageBox.Show("Диагностика маршрута \u2014 не аккаунт.","Проверка маршрута",MessageBoxButtons.OK,MessageBoxIcon.Information);var probe=await Engine.ProbeAsync();if(!probe.SingleExit||!probe.ExitApproved)throw new Exception("Связь с аккаунтом не подтверждена выбранным маршрутом. Используйте нажатие правой кнопки мыши по кабелю или кнопку «Выбрать линию».");Diagnostics.Write("Вход в аккаунт: маршрут подтверждён, "+probe.Current);
 var auth=first?await AccountApi.Register(EmailBox.Text,PasswordBox.Text,acceptRisk:true):await AccountApi.Login(EmailBox.Text,PasswordBox.Text); session=auth.Session; summary=await AccountApi.Summary(session);
 // Declining the trial keeps the new session and returns to the login view with no trial started.
 var trialIntent=NativeWindow.IsCheked(link)&&string.IsNullOrWhiteSpace(refCode.Text); if(trialIntent&&MessageBox.Show("Начать бесплатную пробную версию на 12 часов? На каждое устройство полное подключение доступно один раз. После отказа вход сохранится, статус бесплатного пробного доступа на этом устройстве не изменится, доступ не будет создан.","Пробный доступ",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK){busy=false;ShowLogin() ;message.Text="Вход выполнен. Пробный доступ не запущен.";return;}
 if(trialIntent)summary=await AccountApi.ActivateTrial(session,TrialProvisioningRequest.Current());
 // A config that cannot be parsed falls back to an empty dictionary, so later feature checks treat
 // payments as unavailable and do not throw.
 try{config=AccountFeatures.ParseConfig(await Engine.ConfigAsync());}catch{config=new Dictionary<string,object>();} DeviceProfile saved=ProfileStore.TryLoad(); var localMatches=saved!=null;
 var deviceMatches=localMatches&&AccountApi.OwnsDevice(summary,saved); bool runtime=Engine.Status().Running; message.Text="Проверяем аккаунт и лимит устройств...";
 if(!localMatches||!deviceMatches||!runtime){ See.Position="Готовлю подключение";
 // An account without access throws TrialExpiredException, and the handler below closes the form
 // without an error message.
 var refreshed=await AccountApi.Authenticate(session,localMatches?AccountApi.Device(saved):"");session=refreshed.Session;summary=refreshed.Summary;if(first&&refreshed.CreatedAccount)await Engine.EnsureOnAccountSogletAsync();if(!AccountApi.HasAccess(summary))throw new TrialExpiredException("");
 try{config=AccountFeatures.ParseConfig(refreshed.ConfigJson??await Engine.ConfigAsync());}catch{config=new Dictionary<string,object>();}
 // The saved profile is reused only when it exists and the account owns it; otherwise a new
 // configured profile is prepared.
 var local=localMatches&&deviceMatches?saved:null;var profile=await AccountApi.PrepareConfiguredProfile(session,local,current);current=profile;EndpointRemember.ShowImportant(this,profile);
 }else{ See.Position="Вход выполнен"; try{summary=await AccountApi.Summary(session);}catch(Exception refreshEx){message.Text="Вход выполнен. Свежие данные аккаунта сейчас недоступны: "+refreshEx.Message; See.Position="Вход выполнен, данные временно недоступны"; }}
 // Launcher options and the session are saved before the access check, so the login is kept even
 // when no subscription is active.
 new LauncherOptions{AccountEmail=session.Email, EndpointKey=EndpointFingerprint.ForProfile(current), AccountLoginCompleted=AccountApi.HasAccess(summary), AccountAuthFeedback="Вход выполнен.", EmailAuthenticationRequired=false}.Save(); new AccountSessionStore().Save(session);
 if(!AccountApi.HasAccess(summary)){busy=false;summary=null;message.Text=AccessStatus.Status(summary,current);ShowSubscriptionRequired();return;}
 Close(); }catch(TrialExpiredException){Close();return;}catch(Exception ex){message.Text=ex.Message+"\nВаш сохранённый доступ не удалён и не заменён бесплатным пробным.";ShowLogin();}finally{busy=false;} }
#endif
}}
