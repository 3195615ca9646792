/*
 * Runs self-checks for the support feature, in order, on one shared draft, so later checks depend
 * on the state earlier ones leave behind. A SupportDraft is taken through payload building,
 * request-ID reuse and input rejection. SupportTicket.Read then parses ticket records, and a
 * SupportForm is opened to check its layout and history preview. Every check goes through Assert,
 * which throws on the first failure, so Run returns the pass count only when all checks succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
internal static class SupportTests {
 /// <summary>
 /// Static counter shared by Assert and Reject; Run resets it so repeated runs do not accumulate.
 /// </summary>
 static int passed;
 static void Assert(bool value, string message){ if(!value) throw new Exception("Support: "+message); passed += 1; }
 /// <summary>
 /// Only ArgumentException or InvalidOperationException counts as rejection; other exceptions
 /// escape Run, and a normal return fails the check.
 /// </summary>
 static void Reject(Action action,string message){ bool rejected=false; try{action();}catch(ArgumentException){rejected=true;}catch(InvalidOperationException){rejected=true;} Assert(rejected,message); }
 internal static int Run(){ passed=0; var draft=new SupportDraft();
  // Round-tripping through JavaScriptSerializer lets the checks inspect the payload as a
  // name-to-value dictionary; the padded subject exercises trimming.
  var serializer=new JavaScriptSerializer();var payload=serializer.DeserializeObject(serializer.Serialize(draft.Payload("  Подключение  ","Не открывается сайт через Wi-Fi.\nЧерез мобильную сеть работает.")))as Dictionary<string,object>;
  var first=draft.RequestId;Guid parsed;Assert(Guid.TryParseExact(first,"D",out parsed),"idempotency identifier is valid UUID");
  // Exactly five keys are allowed, so any added field fails this check.
  Assert((string)payload["platform"]=="windows"&&(string)payload["appVersion"]=="0.5.28","source/version attached without secrets");Assert(payload.Count==5&&!payload.ContainsKey("token")&&!payload.ContainsKey("email"),"ticket payload contains only explicit draft metadata");
  draft.Payload("Подключение","Не открывается сайт через Wi-Fi.\nЧерез мобильную сеть работает.");Assert(first==draft.RequestId,"retry and whitespace normalization reuse request ID");
  // CRLF and LF bodies must map to the same identity.
  draft.Payload("Подключение","Не открывается сайт через Wi-Fi.\r\nЧерез мобильную сеть работает."); Assert(first==draft.RequestId,"Windows CRLF normalizes like server before idempotency and confirmation");
  draft.Payload("Подключение","Обновил приложение, но проблема осталась.");Assert(first!=draft.RequestId,"changed draft receives a new identity");draft.Clear();Assert(draft.RequestId==null,"clear removes draft identity");
  // Boundaries: subjects of 2 and 121 characters fail, bodies of 7 and 2001 characters fail, and a
  // 2000-character body passes.
  Reject(()=>draft.Payload("12","Сообщение содержит подробности."),"short subject rejected");
  Reject(()=>draft.Payload(new string('x',121),"Сообщение содержит подробности."),"long subject rejected");
  Reject(()=>draft.Payload("Тема\r\nBcc: target@example.test","Сообщение содержит подробности."),"subject controls rejected");
  Reject(()=>draft.Payload("Подключение","Коротко"),"short body rejected");
  Reject(()=>draft.Payload("Подключение",new string('я',2001)),"long body rejected");
  Reject(()=>draft.Payload("Подключение","Некорректный\0символ"),"body control rejected");
  draft.Payload("Вопрос",new string('я',2000));Assert(draft.RequestId!=null,"maximum Unicode body accepted");
  var record=new Dictionary<string,object>{{"id",Guid.NewGuid().ToString("D")},{"number",42},{"subject","Ошибка подключения"},{"message","На этом компьютере не открывается сайт."},{"status","open"},{"createdAt","2026-11-17T12:00:00Z"}};
  // Matches must reject a ticket whose message differs from the draft.
  var ticket=SupportTicket.Read(record);draft.Payload(ticket.Subject,ticket.Message);Assert(draft.Matches(ticket),"matching confirmation accepted");Assert(!draft.Matches(new SupportTicket{Subject=ticket.Subject,Message="Другое сообщение"}),"mismatched confirmation leaves draft pending");
  // The status is restored to "open" afterward so later checks break one field at a time.
  Assert(ticket.Number==42&&ticket.StatusText=="Открыто","ticket confirmation parsed");record["status"]="closed";Assert(SupportTicket.Read(record).StatusText=="Закрыто","closed state parsed");record["status"]="unknown";Reject(()=>SupportTicket.Read(record),"unknown state rejected");record["status"]="open";
  // Each broken field is restored before the next is changed, so each Reject isolates one cause; a
  // boolean number is rejected.
  record["id"]="../../admin";Reject(()=>SupportTicket.Read(record),"invalid identifier rejected");record["id"]=Guid.NewGuid().ToString("D");record["number"]=true;Reject(()=>SupportTicket.Read(record),"invalid number rejected");record["number"]=42;record["createdAt"]="not a date";Reject(()=>SupportTicket.Read(record),"invalid timestamp rejected");
  // The using block disposes the form after its checks.
  using(var form=new SupportForm(null,true,false)){ Assert(form.Controls.OfType<LinkLabel>().Single().Text=="support@quaratra.example","support contact available in native form");
    // Every control must lie fully inside the client area.
    Assert(form.Controls.Cast<Control>().All(c=>c.Left>=0&&c.Top>=0&&c.Right<=form.ClientSize.Width&&c.Bottom<=form.ClientSize.Height),"support layout fits window");
    form.PreviewHistory(); Assert(form.Controls.OfType<Panel>().SelectMany(p=>p.Controls.OfType<ListBox>()).Single().Items.Count==1,"history preview shows a ticket without network"); }
  return passed; }
}
}
