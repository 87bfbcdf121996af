/*
 * Runs the mailer from the command line. If parsing fails, it prints the usage and sets exit code
 * 1; otherwise it sends the mail, and a send error prints its message and also sets exit code 1.
 */
using System;
using System.Net.Mail;

namespace plainmail
{
    class Program
    {
        static void Main(string[] args)
        {
            var mail = new PlainMail();
            if (!mail.parseArgs(args))
            {
                // Each option letter and its value are written together with no space, matching
                // how parseArgs splits every argument.
                Console.WriteLine("plainmail [options]");
                Console.WriteLine(" -hHOST : SMTPサーバのホスト名");
                Console.WriteLine(" -fADDRESS : Fromのアドレス");
                Console.WriteLine(" -tADDRESS : Toのアドレス(複数の-tオプションを指定可能)");
                Console.WriteLine(" -cADDRESS : CCのアドレス(複数の-cオプションを指定可能)");
                Console.WriteLine(" -bADDRESS : BCCアドレス(複数の-bオプションを指定可能)");
                Console.WriteLine(" -FFILE: 本文のファイル");
                Console.WriteLine(" -sSUBJECT: Subject");
                Console.WriteLine(" -aATTACHMENT: 添付ファイル(複数の-aオプションを指定可能)");
                Environment.ExitCode = 1;
            }
            else
            {
                // Only the send is wrapped here, so a failure there prints a message and sets the
                // exit code instead of ending the program with an unhandled exception.
                try
                {
                    mail.exec();
                }
                catch (Exception e)
                {
                    Console.WriteLine("エラー: {0}", e.Message);
                    Environment.ExitCode = 1;
                }
            }
        }
    }
}
