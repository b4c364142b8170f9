/*
 * Turns a log entry into text in one of three layouts: plain text, plain text with SQL and request
 * data held back, and XML. Formatter is the shared base: it gives each layout GetSql, which
 * rebuilds a runnable script from a DbCommand, and GetHttpRequest, which joins the request
 * parameters. Each layout's WriteFull builds its sections in the same order: context, exception,
 * SQL, request, source, message, then a closing footer. WriteShort gives a one-line summary, cut
 * to a fixed length in the text layouts. Sinks call these methods, so the output depends only on
 * the formatter a sink is configured with.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Web;

using Garvanex.Common;

namespace Garvanex.Logging.Entries
{
    #region Formatter

    /// <summary>
    /// Subclasses must supply both a full and a one-line rendering; the two protected helpers are
    /// virtual, so a layout can change how SQL or request data is gathered.
    /// </summary>
    public abstract class Formatter
    {
        public abstract string WriteShort(Entry entry);
        public abstract string WriteFull(Entry entry);

        protected virtual string GetSql(DbCommand sqlCmd)
        {
            string sSqlText = null;
            if (sqlCmd != null)
            {
                string sParams = "";
                string sDecl = "";
                string sSelect = "";
                string sOutput = "";

                try
                {
                    sParams = sParams + "EXEC " + sqlCmd.CommandText.ToString() + " ";
                    foreach (DbParameter param in sqlCmd.Parameters)
                    {
                        // Every direction other than Input counts as an output here: it is
                        // declared, seeded with its current value, passed with OUTPUT and selected
                        // after the call.
                        if (param.Direction == ParameterDirection.Input)
                        {
                            sParams = sParams + param.ParameterName.ToString() + "=";
                            // Both DBNull and a null reference are written as SQL NULL. Any other
                            // input value is put in single quotes, whatever its type.
                            if (param.Value == System.DBNull.Value | param.Value == null)
                            {
                                sParams = sParams + "NULL, ";
                            }
                            else
                            {
                                sParams = sParams + "'" + param.Value.ToString() + "', ";
                            }
                        }
                        else
                        {
                            sDecl = sDecl + param.ParameterName.ToString();
                            // Maps the parameter's DbType to a SQL type. A type not listed adds no
                            // type at all, so the declaration has only the name. A string with
                            // Size 0 becomes VARCHAR(8000).
                            switch (param.DbType.ToString().ToLower())
                            {
                                case ("boolean"):
                                    {
                                        sDecl = sDecl + " BIT,";
                                        break;
                                    }
                                case ("int16"):
                                case ("int32"):
                                case ("int64"):
                                case ("int"):
                                    {
                                        sDecl = sDecl + " INT,";
                                        break;
                                    }
                                case ("decimal"):
                                    {
                                        sDecl = sDecl + " NUMERIC(18,9),";
                                        break;
                                    }
                                case ("ansistring"):
                                case ("string"):
                                    {
                                        sDecl = sDecl + " VARCHAR(" + (param.Size == 0 ? "8000" : param.Size.ToString()) + "),";
                                        break;
                                    }
                                case ("binary"):
                                    {
                                        sDecl = sDecl + " VARBINARY(4000),";
                                        break;
                                    }
                                case ("date"):
                                case ("datetime"):
                                case ("datetime2"):
                                    {
                                        sDecl = sDecl + " DATETIME,";
                                        break;
                                    }
                                case ("guid"):
                                    {
                                        sDecl = sDecl + " UNIQUEIDENTIFIER,";
                                        break;
                                    }
                                case ("single"):
                                case ("double"):
                                    {
                                        sDecl = sDecl + " FLOAT,";
                                        break;
                                    }

                            }
                            sSelect = sSelect + param.ParameterName.ToString() + "=";
                            if (param.Value == System.DBNull.Value | param.Value == null)
                            {
                                sSelect = sSelect + "NULL,";
                            }
                            else
                            {
                                sSelect = sSelect + "'" + param.Value.ToString() + "'" + ",";
                            }
                            sOutput = sOutput + param.ParameterName.ToString() + ", ";
                            sParams = sParams + param.ParameterName.ToString() + "=" + param.ParameterName.ToString() + " OUTPUT, ";
                        }
                    }
                    if (sDecl.Length > 0) { 
                        // Each part was built with a trailing ", " or ",". Trimming the space and
                        // then the comma removes the last separator before the keyword is put in
                        // front.
                        sDecl = "DECLARE " + sDecl.TrimEnd(' ').TrimEnd(',') + Environment.NewLine; 
                    }
                    if (sSelect.Length > 0) { 
                        sSelect = "SELECT " + sSelect.TrimEnd(' ').TrimEnd(',') + Environment.NewLine; 
                    }
                    if (sOutput.Length > 0)
                    { 
                        sOutput = "SELECT " + sOutput.TrimEnd(' ').TrimEnd(','); 
                    }
                    sParams = sParams.TrimEnd(' ').TrimEnd(',') + Environment.NewLine;

                }
                catch (Exception e) { sParams = "Error collating sql : " + e.Message + Environment.NewLine + e.StackTrace ; }

                // The order matters for the script to run: declarations first, then setting the
                // output values, the EXEC, and last the SELECT that reads the outputs back. On an
                // error, the message and stack trace take the place of the EXEC line.
                sSqlText = sDecl + sSelect + sParams + sOutput;
            }
            return sSqlText;

        }
        /// <summary>
        /// Joins every entry of HttpRequest.Params, which in ASP.NET combines the query string,
        /// form, cookies and server variables, as key=value pairs separated by "&amp;", with no
        /// encoding. It returns an empty string for a null request, and a fixed message if reading
        /// the collection throws.
        /// </summary>
        protected virtual string GetHttpRequest(HttpRequest req)
        {
            string sParams = "";
            if (req != null)
            {
                try
                {
                    for (int i = 0; i < req.Params.Count ; i++)
                    {
                        sParams = sParams + (sParams.Length == 0 ? "" : "&") + req.Params.Keys[i] + "=" + req.Params[i];
                   }
                }
                catch { sParams = "Error occurred formatting request data."; }
            }
            return sParams;
        }

    }

    #endregion

    #region Text Access

    public class FormatText : Formatter
    {

        #region Formatter implementation

        /// <summary>
        /// Needs entry.Context and its Application set, and for Exception entries entry.Ex as well.
        /// Line breaks in the message become spaces so the summary stays on one line.
        /// </summary>
        public override string WriteShort(Entry entry)
        {
            string result = "";
            if(entry.Type == Entry.EntryType.Exception)
                result = "Error! - " + entry.Ex.Message.Replace(Environment.NewLine, " ") + ": " + entry.Context.Application.Name + 
                    "(" + entry.Context.Application.MachineId +"/" + entry.Context.Id + ")";
            else
                result = "Trace - " + entry.Msg.Replace(Environment.NewLine, " ") + ": " + entry.Context.Application.Name + 
                    "(" + entry.Context.Application.MachineId + "/" + entry.Context.Id + ")";
            // The text is cut to 97 characters, then back to the last space after the first
            // character, and "..." is added, so the summary is at most 100 characters.
            return result.TruncateText(100, " ", "...");
        }
        /// <summary>
        /// A missing section comes back as an empty string or null; string concatenation treats
        /// null as empty, so that section is simply left out.
        /// </summary>
        public override string WriteFull(Entry entry)
        {
            string sText = header() + context(entry.Context); 
            sText = sText + exception(entry.Ex); 
            sText = sText + sql(entry.SqlCmd) + request(entry.HttpRequest) + source(entry.Src) + msg(entry.Msg) + footer();
            return sText;
        }
        #endregion

        #region private methods

        private string header()
        {
            return "";
        }

        private string context(Context ctx)
        {
            string result = "";
            if (ctx != null)
            {
                // DATE is read from the clock when the text is built.
                result = "CONTEXT: " + ctx.Id + Environment.NewLine + 
                         "DATE: " + DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString() + Environment.NewLine + 
                         "MACHINE: " + ctx.Application.MachineId + " - " + ctx.Application.OsVersion + Environment.NewLine + 
                         "SESSION: " + ctx.User.Username + " - " + ctx.User.Info + Environment.NewLine ;
            }
            return result;
        }

        private string exception(Exception ex)
        {
            string result = "";
            if (ex != null)
            {
                result = "SOURCE: " + ex.Source + Environment.NewLine + 
                         "EXECPTION: " + ex.Message + Environment.NewLine + 
                         "STACK: "  + Environment.NewLine +
                             ex.StackTrace + Environment.NewLine;
            }
            return result;
        }

        private string sql(DbCommand sqlCmd)
        {
            string sText = null;
            if (sqlCmd != null)
            {
                // Returns null when there is no command, so the "SQL:" label only appears when a
                // command is attached.
                sText = "SQL: " + GetSql(sqlCmd) + Environment.NewLine;
            }

            return sText;
        }

        private string request(HttpRequest req)
        {
            string sText = "";
            if (req != null)
            {
                sText = "HTTP REQUEST: " + GetHttpRequest(req) + Environment.NewLine;
            }
            return sText;
        }

        private string source(string src) { return src; }

        private string msg(string txt) { return txt; }

        private string footer() { return "---------------------------------------------------------------------------------------------------------" + Environment.NewLine; }

        #endregion
    }

    #endregion

    #region Text Access sensitive

    /// <summary>
    /// Same text layout, but made for places where the log may be read more widely. SQL is never
    /// written, the request shows only its path, and the one-line summary puts the application and
    /// machine before the message and leaves out the context id.
    /// </summary>
    public class FormatTextSensitive : Formatter
    {
        #region Formatter implementation

        public override string WriteShort(Entry entry)
        {
            string result = "";
            if(entry.Type == Entry.EntryType.Exception)
                result = "Error! - " + entry.Context.Application.Name + "(" + 
                    entry.Context.Application.MachineId + ") : " + entry.Ex.Message.Replace(Environment.NewLine, " ");
            else
                result = "Trace - " + entry.Context.Application.Name + "(" + 
                    entry.Context.Application.MachineId + ") : " + entry.Msg.Replace(Environment.NewLine, " ");
            // Cuts to 57 characters, then back to the last space, then adds "...", so the summary
            // is at most 60 characters.
            return result.TruncateText(60, " ", "...");
        }
        public override string WriteFull(Entry entry)
        {
            string sSensText;
            sSensText = Header() + Context(entry.Context) + Exception(entry.Ex) + Sql(entry.SqlCmd) + Request(entry.HttpRequest) + Source(entry.Src) + Msg(entry.Msg) + Footer();
            return sSensText;
        }
        #endregion

        #region private methods

        private string Header()
        {
            return "";
        }

        private string Context(Context ctx)
        {
            string result = "";
            if (ctx != null)
            {
                result = "CONTEXT: " + ctx.Id + Environment.NewLine + 
                         "DATE: " + DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString() +  Environment.NewLine + 
                         "MACHINE: " + ctx.Application.MachineId + " - " + ctx.Application.OsVersion + Environment.NewLine + 
                         "SESSION: " + ctx.User.Username + " - " + ctx.User.Info + Environment.NewLine;
            }
            return result;
        }

        private string Exception(Exception ex)
        {
            string result = "";
            if (ex != null)
            {
                result = "SOURCE: " + ex.Source + Environment.NewLine + 
                         "EXECPTION: " + ex.Message + Environment.NewLine + 
                         "STACK: " + ex.StackTrace + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string whatever the command is, so the SQL section is always left out
        /// of this layout.
        /// </summary>
        private string Sql(DbCommand SqlCmd)
        {
            string sSensText = "";
            return sSensText;
        }

        private string Request(HttpRequest Req)
        {
            string sSensText = "";
            if (Req != null)
            {
                // Only the page is written: the parameters hold form fields, cookies and server
                // variables, such as passwords and session tokens.
                sSensText = "HTTP REQUEST: " + Req.Url.AbsolutePath;
            }
            return sSensText;
        }

        private string Source(string Src) { return Src; }

        private string Msg(string Txt) { return Txt; }

        private string Footer() { return "---------------------------------------------------------------------------------------------------------" + Environment.NewLine; }

        #endregion
    }

    #endregion

    #region XML Formatting

    /// <summary>
    /// Writes each entry as an &lt;entry&gt; element. Free text that could break the markup is
    /// URL-encoded, attribute-encoded or placed in CDATA.
    /// </summary>
    public class FormatXml : Formatter
    {
        #region Formatter implementation

        /// <summary>
        /// The XML layout has no one-line form and always returns an empty string.
        /// </summary>
        public override string WriteShort(Entry entry) { return ""; }
        public override string WriteFull(Entry entry)
        {
            string xmlText;
            // Unlike context(), this header line reads entry.Context.Id directly, so the XML
            // layout needs a context on every entry.
            xmlText = header(entry.Type.ToString(), entry.Context.Id.ToString(), entry.Context.Source) + context(entry.Context) + exception(entry.Ex) + 
                       sql(entry.SqlCmd) + request(entry.HttpRequest) + source(entry.Src) + msg(entry.Msg) + footer();

            return xmlText;
        }
        #endregion

        #region private methods

        private string header(string type, string contextId, string contextSource) { return "<entry type=\"" + type + "\" requestId=\"" + contextId + "\" >" + Environment.NewLine; }

        private string context(Context ctx)
        {
            string result = "";
            if (ctx != null)
            {
                // Only source, username and userinfo are attribute-encoded; the id, machine and OS
                // values go in as they are. Milliseconds come from a "{0:fff}" format of the
                // current time.
                result = "<context id=\"" + ctx.Id + "\" source=\"" + HttpUtility.HtmlAttributeEncode(ctx.Source) + "\" date=\"" + DateTime.Now.ToLongDateString() +
                    "\" time=\"" + DateTime.Now.ToLongTimeString() + "\" milliseconds=\"" + string.Format("{0:fff}", DateTime.Now) + 
                    "\"><machine id=\"" + ctx.Application.MachineId + "\" os=\"" + ctx.Application.OsVersion +
                       "\" /><session username=\"" + HttpUtility.HtmlAttributeEncode(ctx.User.Username) + "\" userinfo=\"" + HttpUtility.HtmlAttributeEncode(ctx.User.Info) + "\" /></context>" + Environment.NewLine;
            }
            return result;
        }

        private string exception(Exception ex)
        {
            string result = "";
            if (ex != null)
            {
                // URL-encoding turns <, > and & into % escapes, so exception text cannot close or
                // open elements.
                result = "<exception><source>" + HttpUtility.UrlEncode(ex.Source) + "</source><message>" + HttpUtility.UrlEncode(ex.Message);

                if (ex.Data.Count > 0)
                {
                    result = result + Environment.NewLine + "Data:" + Environment.NewLine;
                    // Any Data pairs go inside the message element, one encoded key=value per
                    // line, after a "Data:" label.
                    foreach (string key in ex.Data.Keys)
                    {
                        result = result + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(Convert.ToString(ex.Data[key])) + Environment.NewLine;
                    }
                }

                result = result + "</message><stacktrace>" + HttpUtility.UrlEncode(ex.StackTrace) + "</stacktrace></exception>" + Environment.NewLine;
            }

            return result;
        }

        private string sql(DbCommand SqlCmd)
        {
            string sText = null;
            if (SqlCmd != null)
            {
                // The whole script from GetSql is URL-encoded as one value.
                sText = "<sql>" + HttpUtility.UrlEncode(GetSql(SqlCmd)) + "</sql>" + Environment.NewLine;
            }

            return sText;
        }

        private string request(HttpRequest req)
        {
            string sText = null;
            if (req != null)
            {
                sText = "<httpRequest><uri>" + HttpUtility.UrlEncode(req.Url.AbsolutePath) + "</uri><parameters>" + 
                    HttpUtility.UrlEncode(GetHttpRequest(req)) + "</parameters></httpRequest>" + Environment.NewLine;
            }

            return sText;
        }

        /// <summary>
        /// The source text is placed in the element without any encoding.
        /// </summary>
        private string source(string src) { return "<source>" + src + "</source>"; }

        /// <summary>
        /// The message is wrapped in CDATA, so it stays readable and is not encoded.
        /// </summary>
        private string msg(string text) { return "<message><![CDATA[" + text + "]]></message>"; }

        /// <summary>
        /// Closes the element opened by header and adds no line break.
        /// </summary>
        private string footer() { return "</entry>"; }

        #endregion
    }

    #endregion

}
