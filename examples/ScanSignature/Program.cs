/*
 * Builds a SignatureScanner on the one path given, runs Scan, and writes each Signature field as
 * "Name: value" on its own line. Returns 2 for a wrong argument count and 0 otherwise.
 */
using System;
using FenreNex.Core;

namespace FenreNex.Examples
{
    /// <summary>
    /// Scans a saved mail (.eml) and prints what its signature holds, one field a line.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ScanSignature.exe mail.eml");
                // Exit code 2 tells a wrong argument count apart from a finished scan.
                return 2;
            }

            var scanner = new SignatureScanner { MailPath = args[0] };
            scanner.Scan();
            Signature s = scanner.Signature;

            // A null field prints as an empty value, since string concatenation treats null as
            // empty.
            Console.WriteLine("FullName: " + s.FullName);
            Console.WriteLine("Email: " + s.Email);
            Console.WriteLine("JobTitle: " + s.JobTitle);
            Console.WriteLine("Company: " + s.Company);
            Console.WriteLine("WebSite: " + s.WebSite);
            Console.WriteLine("Address: " + s.Address);
            Console.WriteLine("Phone: " + s.Phone);
            Console.WriteLine("CellPhone: " + s.CellPhone);
            Console.WriteLine("Fax: " + s.Fax);
            Console.WriteLine("SignatureBody: " + s.SignatureBody);
            Console.WriteLine("HtmlBody: " + s.HtmlBody);
            return 0;
        }
    }
}
