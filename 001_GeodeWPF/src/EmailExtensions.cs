/*
 * Writes a MailMessage to a file in its encoded wire format by using the framework's internal
 * MailWriter and MailMessage.Send through reflection. It can put an X-Unsent header line before
 * the message's own headers.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Text;

namespace Geode.WPF
{
    public static class EmailExtensions
    {
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            // FileMode.Create overwrites an existing file.
            using (FileStream fileStream = File.Open(filename, FileMode.Create))
            {
                if (addUnsentHeader)
                {
                    // Left undisposed, because disposing it would close fileStream while
                    // MailWriter still needs it.
                    var binaryWriter = new BinaryWriter(fileStream);
                    binaryWriter.Write(Encoding.UTF8.GetBytes($"X-Unsent: 1{Environment.NewLine}"));
                }
                // Each reflection lookup returns null if the runtime lacks that internal member,
                // and the chained call then throws.
                var mailWriter = typeof (SmtpClient).Assembly
                    .GetType("System.Net.Mail.MailWriter")
                    .GetConstructor(
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null,
                        new[] { typeof(Stream) },
                        null)
                    .Invoke(new object[] { fileStream });
                
                typeof (MailMessage).GetMethod("Send",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance)
                    .Invoke(message, System.Reflection.BindingFlags.NonPublic |
                                     System.Reflection.BindingFlags.Instance, null,
                        new[] { mailWriter, true, true }, null);
                
                // Closing the writer flushes the encoded message into the file before the using
                // block disposes the stream.
                mailWriter.GetType().GetMethod("Close",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance)
                    .Invoke(mailWriter, System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Instance, null, new object[] { }, null);
            }
        }
    }
}
