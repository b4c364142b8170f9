/*
 * Sends one e-mail per Send call through System.Net.Mail, built from properties set beforehand.
 * These cover recipients, sender, subject, body, format, priority, attachments and server details.
 * Each call creates a new SmtpClient and MailMessage and returns a running message number. In
 * async mode that number is the user token handed back through SendComplete, which relays the
 * SmtpClient's SendCompleted. The recipient and attachment collections are kept between calls, so
 * entries added for one message stay for the next unless cleared.
 */
using System;
using System.Collections.Specialized;
using System.Net.Mail;
using System.ComponentModel;

namespace Garvanex.Smtp
{
    public class Client
    {


        #region member vars

        protected System.Net.Mail.SmtpClient smtp;
        /// <summary>
        /// Counts Send calls on this instance, starting at 0, so the first message gets 1.
        /// </summary>
        protected int msgId;
        protected bool _async;

        protected StringCollection _addressTo = new StringCollection();
        protected StringCollection _cc = new StringCollection();
        protected StringCollection _bcc = new StringCollection();
        protected string _addressFrom;

        protected string _subject;

        protected string _body;
        /// <summary>
        /// Stored as the enum name and parsed back by the Priority getter, which is why the default
        /// reads as Medium.
        /// </summary>
        protected string _priority = MsgPriority.Medium.ToString();
        protected MsgFormat _format = MsgFormat.Text;
        protected StringCollection _attach = new StringCollection();

        /// <summary>
        /// Without changes, mail goes to localhost on port 25.
        /// </summary>
        protected string _smtpServer = "localhost";
        protected int _smtpPort = 25;
        protected string _smtpUsername;
        protected string _smtpPassword;

        #endregion

        #region constructors

        public Client()
        {
        }

        #endregion

        #region properties

        public virtual StringCollection AddressTo
        {
            get { return _addressTo; }
            set { _addressTo = value; }
        }

        public virtual StringCollection CC
        {
            get { return _cc; }
            set { _cc = value; }
        }

        public virtual StringCollection Bcc
        {
            get { return _bcc; }
            set { _bcc = value; }
        }

        public virtual StringCollection Attach
        {
            get { return _attach; }
            set { _attach = value; }
        }

        public string SmtpServer
        {
            get { return _smtpServer; }
            set { _smtpServer = value; }
        }

        public int SmtpPort
        {
            get { return _smtpPort; }
            set { _smtpPort = value; }
        }

        /// <summary>
        /// Write-only properties. When a user name is set, Send passes both to the SmtpClient as
        /// its credentials.
        /// </summary>
        public string SmtpUsername
        {
            set { _smtpUsername = value; }
        }

        public string SmtpPassword
        {
            set { _smtpPassword = value; }
        }

        public virtual string AddressFrom
        {
            get { return _addressFrom; }
            set { _addressFrom = value; }
        }

        public virtual string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public virtual string Body
        {
            get { return _body; }
            set { _body = value; }
        }

        public virtual MsgFormat Format
        {
            get { return _format; }
            set { _format = value; }
        }

        public virtual MsgPriority Priority
        {
            get { return (MsgPriority)Enum.Parse(typeof(MsgPriority), _priority); }
            set { _priority = value.ToString(); }
        }

        public bool Async
        {
            get
            {
                return _async;
            }
            set
            {
                _async = value;
            }
        }

        #endregion

        #region sub-routines
        /// <summary>
        /// Send
        /// </summary>
        public virtual int Send()
        {
            // Incremented before anything can fail, so a send that throws still uses up a number.
            msgId++;
            // A new SmtpClient per call; a synchronous send disposes it and the message (with the
            // attachments' files) once sent.
            smtp = new SmtpClient(SmtpServer, SmtpPort);
            smtp.SendCompleted += SendCompleted;
            // Credentials are attached only when a user name is set; otherwise none are set here.
            if (!string.IsNullOrEmpty(_smtpUsername)) smtp.Credentials = new System.Net.NetworkCredential(_smtpUsername, _smtpPassword);


            MailMessage msg = new MailMessage();
            foreach (string item in AddressTo)
            {
                msg.To.Add(item);
            }
            foreach (string item in CC)
            {
                msg.CC.Add(item);
            }
            foreach (string item in Bcc)
            {
                msg.Bcc.Add(item);
            }

            // AddressFrom must be set to a valid address, because MailAddress throws on null or
            // malformed input.
            msg.From = new System.Net.Mail.MailAddress(AddressFrom);

            msg.Subject = Subject;
            msg.Body = Body;
            msg.IsBodyHtml = Format == MsgFormat.Html;
            // High and Low map directly, and Medium becomes Normal.
            msg.Priority = Priority == MsgPriority.High ? MailPriority.High : (Priority == MsgPriority.Low ? MailPriority.Low : MailPriority.Normal);

            foreach (string item in Attach)
            {
                // Each Attach entry is treated as a file path.
                msg.Attachments.Add(new System.Net.Mail.Attachment(item));
            }

            if (_async)
            {
                // An asynchronous send returns at once and nothing is disposed here. Completion
                // arrives through SendCompleted with msgId as the user state.
                smtp.SendAsync(msg, msgId);
            }
            else
            {
                // The attachments are disposed on their own too: Mono's MailMessage leaves their
                // files open.
                using (smtp)
                using (msg)
                using (msg.Attachments)
                {
                    smtp.Send(msg);
                }
            }

            // Returns the number given to this message, which identifies the matching SendComplete
            // call for async sends.
            return msgId;
        }

        #endregion

        #region events
        
        public event SendCompleteEventHandler SendComplete;

        /// <summary>
        /// Relays only when a handler is attached. The sender passed on is the SmtpClient, not this
        /// Client.
        /// </summary>
        private void SendCompleted(object sender,
                AsyncCompletedEventArgs e)
        {
            if (this.SendComplete != null)
            {
                this.SendComplete(sender, e);
            }
        }

        #endregion

        #region enums

        public enum MsgFormat
        {
            Text,
            Html
        }

        public enum MsgPriority
        {
            High,
            Medium,
            Low
        }

        /// <summary>
        /// Matches the framework's completion handler shape: e.Error and e.Cancelled carry the
        /// outcome, and e.UserState carries the msgId.
        /// </summary>
        public delegate void SendCompleteEventHandler(object sender, AsyncCompletedEventArgs e);

        #endregion

    }
}
