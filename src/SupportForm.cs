/*
 * Provides the support window, which either composes a new request or pages through earlier ones
 * over the account API. Two panels share the same bounds, and ShowPage switches between them.
 * Submit and LoadTickets follow the same path: SetBusy, an awaited request tied to the lifetime
 * token, an Alive check, then control updates, with Error handling any failure. The busy flag
 * blocks overlapping requests, and an expired session disables the form for good. Closing or
 * disposing cancels the token and wipes the draft and text fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Quaratra{
sealed class SupportForm : Form{
 /// <summary>
 /// lifetime is cancelled on close and on dispose so that pending requests stop. session is the
 /// form's own AccountSession object, built from the caller's values.
 /// </summary>
 readonly AccountSession session;readonly bool preview;readonly CancellationTokenSource lifetime=new CancellationTokenSource();
 readonly SupportDraft draft=new SupportDraft();
 readonly Panel compose=new Panel(),history=new Panel();
 readonly TextBox subject=new TextBox(),body=new TextBox(),details=new TextBox();
 readonly Label status=new Label(),count=new Label(),pageLabel=new Label();readonly ListBox tickets=new ListBox();
 readonly NeonButton send=new NeonButton(),fresh=new NeonButton(),existing=new NeonButton(),refresh=new NeonButton(),previous=new NeonButton(),next=new NeonButton();
 /// <summary>
 /// offset is the first index of the page on screen. nextOffset is null when the server reported no
 /// further page.
 /// </summary>
 bool busy,expired,closing,resourcesDisposed;int offset;int? nextOffset;
 /// <summary>
 /// An account is required unless previewOnly is set. In embedded mode the form becomes a
 /// borderless child window, and every control is shifted at the end of the constructor.
 /// </summary>
 internal SupportForm(AccountSession account,bool previewOnly=false,bool embed=false){if(account==null&&!previewOnly)throw new InvalidOperationException("Войдите в аккаунт, чтобы отправить обращение.");session=account==null?null:new AccountSession{Token=account.Token,UserId=account.UserId,Email=account.Email};preview=previewOnly;
  Text="Поток — поддержка";ClientSize=new Size(620,710);StartPosition=FormStartPosition.CenterParent;if(embed){TopLevel=false;FormBorderStyle=FormBorderStyle.None;BackColor=Theme.Background;ForeColor=Color.White;AutoScaleMode=AutoScaleMode.None;}else Theme.Window(this,"ПОТОК  /  ПОДДЕРЖКА",false);
  Controls.Add(MainForm.Label("Мы на связи",28,58,560,43,27,Color.White,FontStyle.Bold));
  Controls.Add(MainForm.Label("Опишите проблему. Ответим на почту вашего аккаунта.",30,106,560,26,10,Theme.Muted,FontStyle.Regular));
  Controls.Add(SupportContact.Link(30,133,560));
  SetButton(fresh,"Новое обращение",28,171,274,delegate{ShowPage(false);});fresh.Primary=true;
  // Preview mode only switches the page, since it has no session to load from.
  SetButton(existing,"Мои обращения",316,171,274,async delegate{ShowPage(true);if(!preview)await LoadTickets(0);});
  compose.SetBounds(28,228,564,390);history.SetBounds(28,228,564,390);compose.BackColor=history.BackColor=Theme.Background;Controls.Add(compose);Controls.Add(history);
  compose.Controls.Add(MainForm.Label("ТЕМА",0,0,550,22,9,Theme.Muted,FontStyle.Bold));StyleField(subject,"Тема обращения",0,28,564,35);subject.MaxLength=120;compose.Controls.Add(subject);
  compose.Controls.Add(MainForm.Label("ЧТО СЛУЧИЛОСЬ",0,78,550,22,9,Theme.Muted,FontStyle.Bold));StyleField(body,"Сообщение в поддержку",0,106,564,164);body.Multiline=true;body.AcceptsReturn=true;body.ScrollBars=ScrollBars.Vertical;body.MaxLength=2000;compose.Controls.Add(body);
  count.SetBounds(0,279,564,22);count.Font=new Font("Segoe UI",9);count.ForeColor=Theme.Muted;compose.Controls.Add(count);
  body.TextChanged+=delegate{count.Text=body.Text.Length+" / 2000 · Не отправляйте пароли и ключи доступа.";};count.Text="0 / 2000 · Не отправляйте пароли и ключи доступа.";
  SetButton(send,"Отправить обращение",0,318,564,async delegate{await Submit();},compose);send.Primary=true;
  tickets.SetBounds(0,0,564,135);tickets.Font=new Font("Segoe UI",10);tickets.BackColor=Theme.Surface;tickets.ForeColor=Color.White;tickets.BorderStyle=BorderStyle.FixedSingle;tickets.AccessibleName="Ваши обращения";tickets.HorizontalScrollbar=true;tickets.SelectedIndexChanged+=delegate{RenderTicket();};history.Controls.Add(tickets);
  StyleField(details,"Текст выбранного обращения",0,148,564,151);details.Multiline=true;details.ReadOnly=true;details.ScrollBars=ScrollBars.Vertical;history.Controls.Add(details);
  // Pages move by 20, matching limit=20 in LoadTickets. From offset 40, previous loads 20; from
  // offset 10 it clamps to 0. Next does nothing until the server has supplied nextOffset.
  SetButton(previous,"←",0,315,55,async delegate{await LoadTickets(Math.Max(0,offset-20));},history);SetButton(refresh,"Обновить",68,315,170,async delegate{await LoadTickets(offset);},history);SetButton(next,"→",251,315,55,async delegate{if(nextOffset!=null)await LoadTickets(nextOffset.Value);},history);
  pageLabel.SetBounds(321,324,240,32);pageLabel.Font=new Font("Segoe UI",9);pageLabel.ForeColor=Theme.Muted;history.Controls.Add(pageLabel);
  status.SetBounds(30,636,560,56);status.Font=new Font("Segoe UI",10);status.ForeColor=Theme.Muted;status.AccessibleName="Состояние обращения";Controls.Add(status);
  // Cancelling here makes Alive false, so requests still in flight skip touching the form.
  FormClosing+=delegate{closing=true;lifetime.Cancel();draft.Clear();};ShowPage(false);
  if(embed){foreach(Control child in Controls){child.Left+=55;child.Top-=33;}ClientSize=new Size(764,684);}}
 void SetButton(NeonButton button,string text,int x,int y,int width,Action click,Control parent=null){button.Text=text;button.SetBounds(x,y,width,42);button.Font=new Font("Segoe UI",10,FontStyle.Bold);button.Click+=delegate{click();};(parent ?? this).Controls.Add(button);}
 static void StyleField(TextBox box,string name,int x,int y,int width,int height){box.SetBounds(x,y,width,height);box.Font=new Font("Segoe UI",11);box.BackColor=Theme.Surface;box.ForeColor=Color.White;box.BorderStyle=BorderStyle.FixedSingle;box.AccessibleName=name;}
 /// <summary>
 /// Checked after every await, because the window can close while a request is pending.
 /// </summary>
 bool Alive{get{return !closing&&!IsDisposed&&!Disposing&&!lifetime.IsCancellationRequested;}}
 /// <summary>
 /// Ignored while a request runs. Enter submits only on the compose page, and the multi-line body
 /// takes Return itself.
 /// </summary>
 void ShowPage(bool historyPage){if(busy)return;
  compose.Visible=!historyPage;history.Visible=historyPage;fresh.Primary=!historyPage;existing.Primary=historyPage;AcceptButton=historyPage?null:send;
  if(!historyPage)subject.Focus();}
 /// <summary>
 /// expired overrides everything, so no control re-enables after the session is lost. Previous
 /// needs a page before the current one, and next needs a server-supplied offset.
 /// </summary>
 void SetBusy(bool value){busy=value;foreach(Control control in new Control[]{subject,body,send,fresh,existing,refresh})control.Enabled=!value&&!expired;previous.Enabled=!value&&!expired&&offset>0;next.Enabled=!value&&!expired&&nextOffset!=null;}
 /// <summary>
 /// A session-expiry error sets expired permanently and clears the draft, the fields and the loaded
 /// tickets. Any other error only replaces the status text.
 /// </summary>
 void Error(Exception error){if(!Alive)return;if(AccountPolicy.SessionExpired(error)){expired=true;draft.Clear();subject.Clear();body.Clear();tickets.Items.Clear();details.Clear();status.Text="Сессия завершена. Откройте раздел «Подписка» и войдите в аккаунт снова.";return;}status.Text=MainForm.FriendlyError(error);}
 /// <summary>
 /// Validation errors are shown before any request is made. The saved ticket must match the draft's
 /// normalised text; otherwise the draft is kept, so a retry reuses the same request id. On success
 /// the list shows only the new ticket and paging resets to the start.
 /// </summary>
 async Task Submit(){if(preview||busy||expired||!Alive)return;object payload;try{payload=draft.Payload(subject.Text,body.Text);}catch(Exception error){Error(error);return;}SetBusy(true);status.Text="Отправляем обращение…";try{var response=await AccountApi.Request("support/tickets","POST",payload,session.Token,25,lifetime.Token);if(!Alive)return;var saved=SupportTicket.Read(AccountApi.Map(response,"ticket"));if(!draft.Matches(saved))throw new InvalidOperationException("Сервер не подтвердил текст обращения. Обновите список перед повторной отправкой.");draft.Clear();subject.Clear();body.Clear();status.Text="Обращение № "+saved.Number+" сохранено. Ответим на почту вашего аккаунта.";tickets.Items.Clear();tickets.Items.Add(saved);tickets.SelectedIndex=0;offset=0;nextOffset=null;}catch(Exception error){Error(error);}finally{if(Alive)SetBusy(false);}}
 /// <summary>
 /// A single ticket that fails SupportTicket.Read discards the whole page, and more than 20 items
 /// is rejected. When nextOffset is present it must lie past the requested offset. offset changes
 /// only after a successful load; for example, offset 20 with 7 items and a total of 27 shows 21–27
 /// из 27.
 /// </summary>
 async Task LoadTickets(int requestedOffset){if(preview||busy||expired||!Alive)return;SetBusy(true);status.Text="Загружаем обращения…";try{var response=await AccountApi.Request("support/tickets?limit=20&offset="+requestedOffset,"GET",null,session.Token,25,lifetime.Token);if(!Alive)return;var array=AccountFeatures.Items(response,"tickets").Select(SupportTicket.Read).ToArray();if(array.Length>20)throw new InvalidOperationException("Слишком много обращений в ответе.");int total=AccountFeatures.Number(response,"total",0,int.MaxValue);int? nextPage=null;object value;if(response.TryGetValue("nextOffset",out value)&&value!=null)nextPage=AccountFeatures.Number(response,"nextOffset",requestedOffset+1,int.MaxValue);tickets.Items.Clear();details.Clear();foreach(var ticket in array)tickets.Items.Add(ticket);if(array.Length>0)tickets.SelectedIndex=0;offset=requestedOffset;nextOffset=nextPage;pageLabel.Text=array.Length==0?"Нет обращений":(offset+1)+"–"+(offset+array.Length)+" из "+total;status.Text=array.Length==0?"Здесь появятся ваши обращения.":"Открытые обращения находятся в работе. Ответ придёт на почту аккаунта.";}catch(Exception error){Error(error);}finally{if(Alive)SetBusy(false);}}
 /// <summary>
 /// Leaves details empty when nothing is selected, as happens right after the list is cleared.
 /// </summary>
 void RenderTicket(){var ticket=tickets.SelectedItem as SupportTicket;details.Text=ticket==null?"":"№ "+ticket.Number+" · "+ticket.StatusText+" · "+ticket.CreatedAt+"\r\n"+ticket.Subject+"\r\n\r\n"+ticket.Message;}
 /// <summary>
 /// Fills the history page with a fixed sample ticket, and does nothing outside preview mode.
 /// </summary>
 internal void PreviewHistory(){if(!preview)return;ShowPage(true);tickets.Items.Add(new SupportTicket{Number=42,Subject="Подключение по Wi-Fi",Message="На мобильной сети подключение работает, а через домашний Wi-Fi страницы не открываются.",Status="open",CreatedAt="17.11.2026 18:30"});tickets.SelectedIndex=0;pageLabel.Text="1 из 1";status.Text="Ответ придёт на почту вашего аккаунта.";}
 /// <summary>
 /// Runs its cleanup only once. Text boxes are cleared only if they are not yet disposed, and the
 /// token source is cancelled before it is disposed.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing&&!resourcesDisposed){resourcesDisposed=true;closing=true;lifetime.Cancel();draft.Clear();if(!subject.IsDisposed)subject.Clear();if(!body.IsDisposed)body.Clear();if(!details.IsDisposed)details.Clear();lifetime.Dispose();}base.Dispose(disposing);}
}}
