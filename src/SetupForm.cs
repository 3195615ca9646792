/*
 * A dialog that activates this device against a server with an access code and exposes the
 * resulting profile. The Activate button, also pressed by Enter, awaits the API call with the
 * server address and the code. On success it stores the profile and closes with OK. On failure it
 * shows a friendly error. A busy flag blocks closing while the call is running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quaratra;

public sealed class SetupForm : Form
{
    private readonly TextBox server = new();
    private readonly TextBox code = new();
    private readonly NeonButton activate = new();
    private readonly Label message = new();
    private bool busy;
    public DeviceProfile? Profile { get; private set; }
    public SetupForm(DeviceProfile? existing) {
        Text = "Поток — доступ"; ClientSize = new Size(520,590); StartPosition = FormStartPosition.CenterParent; MaximizeBox=false; MinimizeBox=false; Theme.Window(this,"ПОТОК  /  ДОСТУП", false);
        Controls.Add(new BrandMark{Location=new Point(28,64),Size=new Size(32,32)});
        Controls.Add(MainForm.Label("Ваш доступ",73,55,410,46,26,Color.White,FontStyle.Bold));
        Controls.Add(MainForm.Label("Введите код приглашения, чтобы подключить\nэтот компьютер к Потоку.",28,116,464,50,11,Theme.Muted));
        Controls.Add(MainForm.Label("КОД ДОСТУПА",30,188,440,24,9,Theme.Muted,FontStyle.Bold));
        var card=new RoundedCard{Location=new Point(28,217),Size=new Size(464,54)};
        code.SetBounds(17,14,430,28); code.UseSystemPasswordChar=true; code.BorderStyle=BorderStyle.None; code.AccessibleName="Код доступа"; code.BackColor=Theme.Surface; code.ForeColor=Color.White; code.Font=new Font("Segoe UI",13);
        card.Controls.Add(code); Controls.Add(card);
        var reveal=new CheckBox{Text="Показать код",Location=new Point(30,285),Size=new Size(220,25),ForeColor=Theme.Muted,Font=new Font("Segoe UI",9)}; reveal.CheckedChanged += delegate { code.UseSystemPasswordChar=!reveal.Checked; };
        Controls.Add(reveal);
        activate.SetBounds(28,329,464,53); activate.Text="Активировать доступ"; activate.Font=new Font("Segoe UI",12,FontStyle.Bold); MainForm.StyleButton(activate,true); activate.Click += async (_,_)=>await ActivateDevice();
        Controls.Add(activate);
        message.SetBounds(30,403,460,60); message.ForeColor=Theme.Muted; message.Font=new Font("Segoe UI",9); Controls.Add(message);
        message.Text = existing==null ? "Код не сохраняется. Данные доступа защищены\nна этом компьютере." : "Повторная активация создаст новое устройство.\nСтарое можно отключить у владельца доступа.";
        var advanced=new CheckBox{Text="Другой сервер",Location=new Point(30,481),Size=new Size(220,26),ForeColor=Theme.Muted,Font=new Font("Segoe UI",9)};
        // The server box starts hidden and holds the existing profile's URL or the default one.
        // Its text is sent on activation whether it is visible or not.
        server.SetBounds(30,519,460,30); server.Text=existing==null?"https://server.example":existing.ServerUrl; server.AccessibleName="Адрес сервера"; server.BackColor=Theme.Surface; server.ForeColor=Color.White; server.BorderStyle=BorderStyle.FixedSingle; server.Visible=false; Controls.Add(server);
        advanced.CheckedChanged += (_,_)=>server.Visible=advanced.Checked; Controls.Add(advanced);
        // Setting Checked here fires the handler attached just above, which shows the server box,
        // so a profile on a non-default server opens with it visible.
        if(existing!=null && existing.ServerUrl!="https://server.example") advanced.Checked=true;
        // Closing is refused while an activation is running, so the dialog cannot go away during
        // the awaited call.
        Shown += (_,_)=>code.Focus(); FormClosing += (_,e)=>{ if(busy) e.Cancel=true; }; AcceptButton=activate;
    }
    private async System.Threading.Tasks.Task ActivateDevice() {
        // All inputs are disabled during the call, so the code and server cannot change and a
        // second activation cannot start.
        busy=true; activate.Enabled=false; server.Enabled=false; code.Enabled=false; message.Text="Создаём ключ и проверяем доступ…";
        // busy is cleared before Close because the FormClosing handler would otherwise cancel the
        // close. The code field is cleared once it has been used.
        try { Profile = await Api.Activate(server.Text, code.Text); code.Clear(); DialogResult=DialogResult.OK; busy=false; Close(); }
        catch(Exception error) { message.Text=MainForm.FriendlyError(error); }
        finally { busy=false;activate.Enabled=true;server.Enabled=true;code.Enabled=true; }
    }
}
