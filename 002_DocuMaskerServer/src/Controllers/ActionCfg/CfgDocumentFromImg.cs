/*
 * Settings and mail sending for turning posted page images back into a PDF. Every property
 * re-reads the DocFromImg or SendMail configuration section on each access and falls back to a
 * default when the section or key is absent. Pages turns the pages query value into a set of
 * zero-based page indexes. SendMail uses the SendMail values to deliver the finished PDF over
 * SMTP.
 */
using MailKit.Net.Smtp;
using MimeKit;

namespace DocuMasker.Server.Controllers.ActionCfg;

public class CfgDocumentFromImg : CfgBase
{
    /// <summary>
    /// Defaults to 100 when unset. A non-numeric value makes int.Parse throw on every read, which
    /// includes each loop test in Pages.
    /// </summary>
    public int MaxPages { get => Cfg.GetSection("DocFromImg").Exists() && Cfg.GetSection("DocFromImg")["MaxPages"] != null ? int.Parse(Cfg.GetSection("DocFromImg")["MaxPages"]) : 100; }
    public string Stamp { get => Cfg.GetSection("DocFromImg").Exists() && Cfg.GetSection("DocFromImg")["Stamp"] != null ? Cfg.GetSection("DocFromImg")["Stamp"] : null; }
    
    public string SendMailAddress { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["Address"] != null ? Cfg.GetSection("SendMail")["Address"] : null; }
    /// <summary>
    /// The port is 0 when unset and Ssl is false when unset. Convert throws on a value that is not
    /// numeric or not a boolean string.
    /// </summary>
    public int SendMailPort { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["Port"] != null ? Convert.ToInt32(Cfg.GetSection("SendMail")["Port"]) : 0; }
    public bool SendMailSsl { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["Ssl"] != null ? Convert.ToBoolean(Cfg.GetSection("SendMail")["Ssl"]) : false; }
    public string SendMailUser { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["User"] != null ? Cfg.GetSection("SendMail")["User"] : null; }
    public string SendMailPassword { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["Password"] != null ? Cfg.GetSection("SendMail")["Password"] : null; }
    
    public string SendMailFromName { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["FromName"] != null ? Cfg.GetSection("SendMail")["FromName"] : null; }
    public string SendMailFromAddress { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["FromAddress"] != null ? Cfg.GetSection("SendMail")["FromAddress"] : null; }
    
    public string SendMailSubjectTemplate { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["SubjectTemplate"] != null ? Cfg.GetSection("SendMail")["SubjectTemplate"] : null; }
    public string SendMailBodyTemplate { get => Cfg.GetSection("SendMail").Exists() && Cfg.GetSection("SendMail")["BodyTemplate"] != null ? Cfg.GetSection("SendMail")["BodyTemplate"] : null; }
    
    public CfgDocumentFromImg(IConfiguration configuration, IQueryCollection query) : base(configuration, query)
    { }
    
    /// <summary>
    /// With an explicit list, tokens are trimmed, non-integers are dropped and duplicates are
    /// merged, stopping once MaxPages distinct numbers are held; for example "2, x,2,5" gives {2,
    /// 5}. Without a list, every index from 0 to MaxPages-1 is returned.
    /// </summary>
    public HashSet<int> Pages()
    {
        var result = new HashSet<int>();
        var pages = (string)Query["pages"];

        if (!string.IsNullOrWhiteSpace(pages))
        {
            foreach (var page in pages.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (result.Count < MaxPages && int.TryParse(page.Trim(), out var number))
                {
                    result.Add(number);
                }
            }
        }
        else
        {
            for (var i = 0; i < MaxPages; i++)
            {
                result.Add(i);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a multipart/mixed message from an HTML body and a base64 PDF attachment, then
    /// connects, authenticates and sends synchronously. The attachment stream is read during Send,
    /// so it must start at the content and stay open until this returns. Any SMTP or address-parse
    /// failure propagates to the caller.
    /// </summary>
    public void SendMail(string mailTo, string mailSubject, string mailBody, Stream mailAttachment, string mailAttachmentName)
    {
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(this.SendMailFromName, this.SendMailFromAddress));
        msg.To.Add(MailboxAddress.Parse(mailTo));
        msg.Subject = mailSubject;

        var bodyPart = new TextPart("Html") { Text = mailBody };
        var attachmentPart = new MimePart("application/pdf") { Content = new MimeContent(mailAttachment) };
        attachmentPart.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
        attachmentPart.ContentTransferEncoding = ContentEncoding.Base64;
        // Falls back to Document.pdf when the caller passes a blank name.
        attachmentPart.FileName = string.IsNullOrWhiteSpace(mailAttachmentName) ? "Document.pdf" : mailAttachmentName;

        var body = new Multipart("mixed");
        body.Add(bodyPart);
        body.Add(attachmentPart);
        msg.Body = body;

        using var client = new SmtpClient();
        
        client.Connect(this.SendMailAddress, this.SendMailPort, this.SendMailSsl);
        client.Authenticate(this.SendMailUser, this.SendMailPassword);
        client.Send(msg);
        client.Disconnect(true);
    }
}
