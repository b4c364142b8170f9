/*
 * Uploads a local file as a webresource record. The file is read whole and Base64-encoded into
 * content, then a record with the same name is updated, or a new one is created when none is
 * found. WebResourceTypeOptionSet maps display labels to the WebResourceType values that are
 * written to webresourcetype.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.IO;

namespace Garvanex.Crm
{
    public class XrmWebResourceManager
    {
        /// <summary>
        /// The different types of web resource.
        /// </summary>
        public enum WebResourceType
        {
            /// <summary>
            /// Each number is cast to int and stored unchanged as the webresourcetype option value,
            /// so renumbering changes what is saved.
            /// </summary>
            WebPage = 1,
            CssStyleSheet = 2,
            Script = 3,
            Data = 4,
            Png = 5,
            Jpg = 6,
            Gif = 7,
            Silverlight = 8,
            XslStyleSheet = 9,
            Ico = 10,
        }

        /// <summary>
        /// Label lookups are exact and case-sensitive because the dictionary uses the default
        /// string comparer.
        /// </summary>
        public static Dictionary<string, WebResourceType> WebResourceTypeOptionSet = new Dictionary<string, WebResourceType>() {
            { "Web Page (HTML)", WebResourceType.WebPage },
            { "Style Sheet (CSS)", WebResourceType.CssStyleSheet },
            { "Script (JScript)", WebResourceType.Script },
            { "Data (XML)", WebResourceType.Data },
            { "PNG format", WebResourceType.Png },
            { "JPG format", WebResourceType.Jpg },
            { "GIF format", WebResourceType.Gif },
            { "Silverlight (XAP)", WebResourceType.Silverlight },
            { "Style Sheet (XSL)", WebResourceType.XslStyleSheet },
            { "ICO format", WebResourceType.Ico }};


        public static void UploadWebResource(IOrganizationService service, string solutionUniqueName, string name, WebResourceType type, string file, string displayname = null, string description = null)
        {
            bool exists = true;
            // The search is by exact name; a null result means no match, so a new entity is built
            // and later created instead of updated.
            var webresource = XrmProvider.RetrieveEntity(service, "webresource", new string[] { "content", "displayname", "description", "name", "webresourcetype" }, "name", name, new List<ConditionOperator>() { ConditionOperator.Equal });
            if (webresource == null)
            {
                webresource = new Entity("webresource");
                exists = false;
            }

            webresource.Attributes["content"] = EncodeWebResource(file);
            // displayname and description are written only when given, so an update with null
            // arguments keeps the stored values.
            if (displayname != null) webresource.Attributes["displayname"] = displayname;
            if (description != null) webresource.Attributes["description"] = description;
            webresource.Attributes["name"] = name;
            webresource.Attributes["webresourcetype"] = new OptionSetValue((int)type);

            OrganizationRequest request;
            if (exists)
            {
                UpdateRequest updateRequest = new UpdateRequest();
                updateRequest.Target = webresource;
                request = updateRequest;
            }
            else
            {
                CreateRequest createRequest = new CreateRequest();
                createRequest.Target = webresource;
                request = createRequest;
            }
            // The SolutionUniqueName parameter is added only for a non-empty name; otherwise the
            // request carries no solution.
            if (!string.IsNullOrEmpty(solutionUniqueName)) request["SolutionUniqueName"] = solutionUniqueName;
            service.Execute(request);
        }

        public static string EncodeWebResource(string file)
        {
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            // The buffer is sized to the whole file, so the file is held in memory at once.
            byte[] buffer = new byte[fs.Length];
            fs.Read(buffer, 0, (int)fs.Length);
            fs.Close();

            // For example, a three-byte file becomes a four-character Base64 string.
            return Convert.ToBase64String(buffer, 0, buffer.Length);
        }
    }
}
