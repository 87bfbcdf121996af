/*
 * Sends one plain email over SMTP, built from command-line options. parseArgs reads the arguments
 * in order, storing the SMTP host in one field and adding everything else to a shared MailMessage.
 * exec then sends that message through an SmtpClient without credentials and disposes it.
 * parseArgs must return true before exec is called, because exec uses the host that parseArgs
 * stored.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace plainmail
{
    internal class PlainMail
    {
        /// <summary>
        /// Only the first -h option sets this. Null means no host was given yet, so parseArgs uses
        /// it both to spot a repeated -h and to fail when -h never appears.
        /// </summary>
        private string server = null;
        /// <summary>
        /// Each option adds to this message directly as it is parsed. exec disposes it, so the same
        /// instance cannot be sent again.
        /// </summary>
        private MailMessage message = new MailMessage();
        private Encoding encoding = Encoding.ASCII;

        public PlainMail()
        {
        }

        /// <summary>
        /// Returns false after printing a reason when there are no arguments, when an option is
        /// malformed or unknown, when -h or -f repeats, or when -h is missing.
        /// </summary>
        public bool parseArgs(string[] args)
        {
            if (args.Length==0) return false;
            foreach(var a in args)
            {
                // Each argument must be a dash and a letter, with the value joined in the same
                // token. For example, "-tabc" gives option 't' and value "abc", while a lone "-"
                // fails here.
                if(!(a.Length>=2 && a[0]=='-'))
                {
                    Console.WriteLine("不正なオプション: {0}", a);
                    return false;
                }
                var o=a[1]; var v=a.Substring(2);
                switch (o)
                {
                    case 'h':
                        if (server != null)
                        {
                            Console.WriteLine("-h オプションが複数指定されています");
                            return false;
                        }
                        server = v;
                        break;
                    case 'f':
                        // From starts out null, so a non-null value means an earlier -f already
                        // set it.
                        if (message.From!=null)
                        {
                            Console.WriteLine("-f オプションが複数指定されています");
                            return false;
                        }
                        message.From = new MailAddress(v);
                        break;
                    case 't':
                        // To, CC and Bcc accept repeats, and each -t, -c or -b adds one more
                        // recipient.
                        message.To.Add(new MailAddress(v));
                        break;
                    case 'c':
                        message.CC.Add(new MailAddress(v));
                        break;
                    case 'b':
                        message.Bcc.Add(new MailAddress(v));
                        break;
                    case 'F': // Bodyは常にASCII
                        // The file is decoded with StreamReader's default encoding before the body
                        // is marked ASCII for sending. A later -F replaces an earlier body.
                        using (var r = new StreamReader(File.Open(v, FileMode.Open, FileAccess.Read)))
                        {
                            message.Body = r.ReadToEnd();
                            message.BodyEncoding = Encoding.ASCII;
                        }
                        break;
                    case 's':
                        // A later -s overwrites the subject set by an earlier one.
                        message.Subject = v;
                        message.SubjectEncoding = Encoding.ASCII;
                        break;
                    case 'a':
                        {
                            // The file is sent as generic binary data, and its creation, write and
                            // access times are copied into the Content-Disposition header.
                            var att = new Attachment(v, "application/octet-stream");
                            ContentDisposition cd = att.ContentDisposition;
                            cd.CreationDate = File.GetCreationTime(v);
                            cd.ModificationDate = File.GetLastWriteTime(v);
                            cd.ReadDate = File.GetLastAccessTime(v);
                            message.Attachments.Add(att);
                            break;
                        }
                    default:
                        Console.WriteLine("不正なオプション: {0}", a);
                        return false;
                }
            }
            // This is checked after the loop, so -h may appear anywhere among the arguments.
            if (server==null)
            {
                Console.WriteLine("SMTPサーバが指定されていません");
                return false;
            }
            return true;
        }

        public void exec()
        {
            // Given only a host, SmtpClient uses the default SMTP port. Disposing the message here
            // also disposes its attachments.
            using (var mailClient = new SmtpClient(server))
            using (message)
            {
                mailClient.UseDefaultCredentials = false;
                mailClient.Credentials = null;
                mailClient.Send(message);
            }
        }
    }
}
