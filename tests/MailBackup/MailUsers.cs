using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Tests.MailBackup
{
    /// <summary>The test's own mailboxes on the local Dovecot, with messages put there over IMAP4.</summary>
    static class MailUsers
    {
        public static void Add(string user, string password, params string[] subjects)
        {
            addUser(user, password);
            Append(user, password, "INBOX", subjects);
        }

        /// <summary>Messages put into a folder of an added mailbox; a folder other than INBOX is created first.</summary>
        public static void Append(string user, string password, string folder, params string[] subjects)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 143))
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                reader.ReadLine();
                command(stream, reader, $"a LOGIN \"{user}\" \"{password}\"\r\n");
                if (folder != "INBOX")
                    command(stream, reader, $"a CREATE \"{folder}\"\r\n");
                foreach (string subject in subjects)
                {
                    string message = $"From: test@localhost\r\nTo: {user}\r\nSubject: {subject}\r\n\r\nBody of {subject}\r\n";
                    write(stream, $"a APPEND \"{folder}\" {{{Encoding.ASCII.GetByteCount(message)}}}\r\n");
                    if (!reader.ReadLine().StartsWith("+"))
                        throw new InvalidOperationException("APPEND refused");
                    command(stream, reader, message + "\r\n");
                }
                command(stream, reader, "a LOGOUT\r\n");
            }
        }

        /// <summary>The subjects of the messages in the INBOX, read over IMAP4; with expunge the INBOX is emptied after.</summary>
        public static List<string> Subjects(string user, string password, bool expunge = false)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 143))
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                reader.ReadLine();
                command(stream, reader, $"a LOGIN \"{user}\" \"{password}\"\r\n");
                command(stream, reader, "a SELECT INBOX\r\n");
                List<string> subjects = command(stream, reader, "a UID FETCH 1:* BODY.PEEK[HEADER.FIELDS (SUBJECT)]\r\n")
                    .Where(line => line.StartsWith("Subject: ")).Select(line => line.Substring(9)).ToList();
                if (expunge)
                {
                    command(stream, reader, "a UID STORE 1:* +FLAGS (\\Deleted)\r\n");
                    command(stream, reader, "a EXPUNGE\r\n");
                }
                command(stream, reader, "a LOGOUT\r\n");
                return subjects;
            }
        }

        private static void addUser(string user, string password)
        {
            // stubs/dovecot.conf reads its passwords from this file; Dovecot looks at the file again
            // only when its last look was in an earlier second
            File.AppendAllText("/tmp/mailstub/users", $"{user}:{{PLAIN}}{password}\n");
            System.Threading.Thread.Sleep(1100);
        }

        private static void write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Sends a command and returns the server's lines before its tagged answer.</summary>
        private static List<string> command(NetworkStream stream, StreamReader reader, string text)
        {
            write(stream, text);
            List<string> lines = new List<string>();
            string line;
            while (!(line = reader.ReadLine()).StartsWith("a "))
                lines.Add(line);
            if (!line.StartsWith("a OK"))
                throw new InvalidOperationException(line);
            return lines;
        }
    }
}
