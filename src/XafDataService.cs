/*
 * Publishes an XAF application's XPO data as a WCF Data Services OData V3 endpoint. The generic
 * service creates and sets up an application of type T and wraps it in a context. The context's
 * object layer comes from an object space made at construction. Each session the base service
 * requests comes from a new object space, which the service tracks for disposal. Authenticate logs
 * the application off, then logs on again with credentials from a Basic Authorization value or an
 * encrypted forms-authentication cookie. Disposing the service disposes the tracked object spaces,
 * then the context, and the context disposes the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Services;
using System.ServiceModel.Channels;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using System.Diagnostics;
using System.ServiceModel;
using System.Web.Security;
using System.Net;
using System.Data.Services.Common;
using System.ServiceModel.Web;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Utils;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Security.Strategy;
using System.ServiceModel.Activation;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using System.Drawing;

namespace DevExpress.ExpressApp.DataService {
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class XafDataService<T> : XpoDataServiceV3, IDisposable where T : XafApplication {
        static XafDataService() {
            // Runs once per closed type T, before first use. It registers the open generic
            // definition of WcfInstanceContextValueManager<> as the ValueManager type;
            // GetGenericTypeDefinition on an already open type returns that same type.
            ValueManager.ValueManagerType = typeof(WcfInstanceContextValueManager<>).GetGenericTypeDefinition();
        }
        /// <summary>
        /// Every instance built this way gets its own new application from CreateApplication, which
        /// the context later owns and disposes.
        /// </summary>
        public XafDataService() : this(CreateApplication()) { }
        public static T CreateApplication() {
            // T must have a public parameterless constructor; Setup runs before
            // CheckCompatibility, so the check works on the configured application.
            T application = Activator.CreateInstance<T>();
            application.Setup();
            application.CheckCompatibility();
            return application;
        }

        /// <summary>
        /// Object spaces created for sessions; they live until Dispose, since the returned
        /// UnitOfWork belongs to them.
        /// </summary>
        private List<IDisposable> objectsToDispose = new List<IDisposable>();
        public XafDataService(XafApplication application) : base(new XafDataServiceContext("XafDataServiceService", "XafDataService", application)) { }
        /// <summary>
        /// The object space is recorded before the type check, so even a non-XPO object space that
        /// triggers the exception is still disposed with the service. The final cast throws if the
        /// session is not a UnitOfWork.
        /// </summary>
        protected override UnitOfWork GetSessionCore(IObjectLayer objectLayer) {
            IObjectSpace os = Application.CreateObjectSpace();
            objectsToDispose.Add(os);
            if (!(os is XPObjectSpace)) {
                throw new InvalidOperationException(
                    "Only XPO-based applications are supported. " + 
                    "Make sure the first ObjectSpace provider in XafApplication.ObjectSpaceProviders is XPObjectSpaceProvider");
            }
            return (UnitOfWork)((XPObjectSpace)os).Session;
        }
        /// <summary>
        /// Grants full rights on every entity set, service operation and service action, and turns
        /// on projection, $count, replace and spatial literal support. Verbose error details are
        /// sent only while a debugger is attached.
        /// </summary>
        public static void InitializeService(DataServiceConfiguration config) {
            config.SetEntitySetAccessRule("*", EntitySetRights.All);
            config.DataServiceBehavior.AcceptAnyAllRequests = true;
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.All);
            config.SetServiceActionAccessRule("*", ServiceActionRights.Invoke);
            config.DataServiceBehavior.MaxProtocolVersion = DataServiceProtocolVersion.V3;
            config.DataServiceBehavior.AcceptProjectionRequests = true;
            config.DataServiceBehavior.AcceptCountRequests = true;
            config.DataServiceBehavior.AcceptReplaceFunctionInQuery = true;
            config.DataServiceBehavior.AcceptSpatialLiteralsInQuery = true;

            config.DisableValidationOnMetadataWrite = true;
            config.SetServiceActionAccessRule("*", ServiceActionRights.Invoke);
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.All);
            if (Debugger.IsAttached) {
                config.UseVerboseErrors = true;
            }
        }
        public override object Authenticate(ProcessRequestArgs args) {
            if (Application.Security != null) {
                // If args is null, both values are null and logon proceeds with whatever logon
                // parameters already hold.
                string queryString = args?.OperationContext.AbsoluteRequestUri.Query;
                WebHeaderCollection headers = args?.OperationContext.RequestHeaders;
                return Authenticate(Application, queryString, headers);
            } 
            return base.Authenticate(args);
        }

        /// <summary>
        /// Logging off first clears any user from an earlier request before logon parameters are
        /// refilled. A successful logon with a null UserId yields Guid.Empty. Any exception from
        /// Logon yields null. A 401 raised while reading credentials is outside the try and
        /// propagates.
        /// </summary>
        public static object Authenticate(XafApplication application, string queryString, WebHeaderCollection headers) {
            application.LogOff();
            if (!string.IsNullOrEmpty(queryString) || headers != null) {
                ReadSecuredLogonParameters(queryString, headers, application.Security.LogonParameters);
            }
            try {
                application.Logon();
                object result = application.Security.UserId;
                if (result == null) result = new Guid();
                return result;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Lookup order: Authorization header, then an Authorization query parameter, then the
        /// authCookie header, then an authCookie query parameter. The cookie is consulted only when
        /// no Authorization value exists at all. Basic credentials are applied only to
        /// AuthenticationStandardLogonParameters and are silently ignored for other parameter
        /// types.
        /// </summary>
        private static void ReadSecuredLogonParameters(string queryString, WebHeaderCollection headers, object logonParameters) {
            string cookie = null;
            string header = null;
            if (logonParameters != null) {
                header = headers[authorizationKey];
                if (string.IsNullOrEmpty(header)) {
                    header = GetAuthenticatedValueFromQueryString(authorizationKey, queryString);
                }
                if (!string.IsNullOrEmpty(header)) {
                    // The value is split on single spaces, so "Basic <token>" gives two parts: the
                    // scheme check reads the first part and decoding reads the last.
                    string[] headerParts = header.Split(' ');
                    if (headerParts.First() == "Basic") {
                        if (logonParameters is AuthenticationStandardLogonParameters) {
                            ReadSecuredLogonParameters((AuthenticationStandardLogonParameters)logonParameters, headerParts);
                        }
                    }
                    else {
                        // Any scheme other than Basic is rejected with 401, which HandleException
                        // answers with a Basic challenge.
                        throw new DataServiceException(401, "Incorrect Authorization header");
                    }
                }
                else {
                    cookie = headers[CookieKey];
                    if(string.IsNullOrEmpty(cookie)) {
                        cookie = GetAuthenticatedValueFromQueryString(CookieKey, queryString);
                    }
                    if (!string.IsNullOrEmpty(cookie)) {
                        ReadSecuredLogonParameters(logonParameters, cookie);
                    }
                }
            }
        }

        private static string GetAuthenticatedValueFromQueryString(string key, string query) {
            // ParseQueryString skips a leading '?' and URL-decodes values; an absent key returns
            // null.
            NameValueCollection parameters = HttpUtility.ParseQueryString(query);
            return parameters[key];
        }

        private static string ReadSecuredLogonParameters(AuthenticationStandardLogonParameters logonParameters, string[] authorizationHeaderPart) {
            // The last header part is Base64-decoded as ASCII; invalid Base64 throws
            // FormatException, which is not caught here.
            byte[] credentialBytes = Convert.FromBase64String(authorizationHeaderPart.Last());
            string credentials = Encoding.ASCII.GetString(credentialBytes);
            // Splits at the first colon only, so "user:pa:ss" gives user name "user" and password
            // "pa:ss". Without a colon, First and Last are the same element, so user name and
            // password both get the whole string.
            string[] usernameAndPassword = credentials.Split(new char[] { ':' }, 2);
            logonParameters.UserName = usernameAndPassword.First();
            logonParameters.Password = usernameAndPassword.Last();
            return credentials;
        }

        /// <summary>
        /// The token is decrypted as a forms-authentication ticket. Its UserData holds serialized
        /// settings that are copied onto the logon parameter object's properties, and the password
        /// is read separately from the "Password" option. Any failure, including a bad token or bad
        /// UserData, becomes a 401 "Incorrect authCookie".
        /// </summary>
        private static void ReadSecuredLogonParameters(object logonParameters, string token) {
            if (logonParameters != null) {
                try {
                    FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(token);
                    SettingsStorageOnString settingsStorage = new SettingsStorageOnString();
                    settingsStorage.SetContentFromString(ticket.UserData);
                    ObjectSerializer.ReadObjectPropertyValues(settingsStorage, logonParameters);
                    if (logonParameters is AuthenticationStandardLogonParameters) {
                        ((AuthenticationStandardLogonParameters)logonParameters).Password = settingsStorage.LoadOption("", "Password");
                    }
                } catch {
                    throw new DataServiceException(401, "Incorrect authCookie");
                }
            }
        }

        /// <summary>
        /// Runs after base handling. Object-layer security exceptions become 403. Any other
        /// exception that is not a DataServiceException is wrapped with the current status code,
        /// its message, language "en" and the original as the inner exception. The 401 check reads
        /// ResponseStatusCode after this mapping.
        /// </summary>
        protected override void HandleException(HandleExceptionArgs args) {
            base.HandleException(args);
            if (args.Exception is DevExpress.Xpo.Exceptions.ObjectLayerSecurityException) {
                args.Exception = new DataServiceException(403, args.Exception.Message);
            }
            if (!(args.Exception is DataServiceException)) {
                args.Exception = new DataServiceException(args.ResponseStatusCode, args.ResponseStatusCode.ToString(), args.Exception.Message, "en", args.Exception);
            }
            if (args.ResponseStatusCode == 401) {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
            }
        }

        protected T Application { get { return (T)((XafDataServiceContext)Context).Application; } }

        /// <summary>
        /// Both keys are looked up as request header names and as query string parameter names.
        /// </summary>
        public const string CookieKey = "authCookie";
        public const string authorizationKey = "Authorization";
               
        /// <summary>
        /// Iterates over a copy so disposal cannot disturb enumeration of the live list. Disposing
        /// the context disposes the application as well.
        /// </summary>
        public virtual void Dispose() {
            SafeExecutor safeExecutor = new SafeExecutor(this);
            foreach (IDisposable disposable in new List<IDisposable>(objectsToDispose)) {
                safeExecutor.Dispose(disposable);
            }
            objectsToDispose.Clear();
            ((XafDataServiceContext)Context).Dispose();
        }
    }
    public class XafDataServiceContext : XpoContext, IDisposable {
        /// <summary>
        /// GetObjectLayer runs inside the base constructor call, before xafApplication is assigned.
        /// </summary>
        public XafDataServiceContext(string containerName, string namespaceName, XafApplication xafApplication) : base(containerName, namespaceName, GetObjectLayer(xafApplication)) {
            this.xafApplication = xafApplication;
        }
        /// <summary>
        /// The object space is disposed only when the application raises Disposed. Its session's
        /// object layer becomes the context's shared object layer.
        /// </summary>
        private static IObjectLayer GetObjectLayer(XafApplication application) {
            XPObjectSpace objectSpace = application.CreateObjectSpace() as XPObjectSpace;
            if(objectSpace == null) {
                throw new InvalidOperationException("application.CreateObjectSpace() should return XPObjectSpace. Only XPObjectSpace is supported");
            }
            application.Disposed += (s, e) => {
                objectSpace.Dispose();
            };
            return objectSpace.Session.ObjectLayer;
        }
        /// <summary>
        /// A member that XAF type info marks visible is always exposed; otherwise the base rule
        /// decides.
        /// </summary>
        public override bool ShowProperty(Type classType, string name) {
            ITypeInfo tInfo = XafTypesInfo.Instance.FindTypeInfo(classType);
            IMemberInfo member = tInfo.FindMember(name);
            if (member != null && member.IsVisible) return true;
            return base.ShowProperty(classType, name);
        }
        /// <summary>
        /// File-data entities are sent as attachments, typed by the file name's extension. For
        /// members with ImageEditorAttribute, the stored bytes are sniffed as an image and the
        /// format name is mapped as an extension: a PNG gives "Png", looked up as ".Png". Null or
        /// empty content, or an unreadable image, falls back to the base result.
        /// </summary>
        public override string GetStreamContentType(object entity, string propertyName) {
            IFileData fileData = entity as IFileData;
            if(fileData != null) {
                WebOperationContext.Current.OutgoingResponse.Headers["Content-Disposition"] = "attachment; filename=\"" + QuoteFileName(fileData.FileName) + "\"";
                return ContentTypeHelper.GetContentType(fileData.FileName);
            }
            XPBaseObject xpObject = entity as XPBaseObject;
            Attribute imageEditorAttribute = xpObject.ClassInfo.FindMember(propertyName).FindAttributeInfo(typeof(ImageEditorAttribute));
            if (imageEditorAttribute != null) {
                var content = xpObject.GetMemberValue(propertyName) as byte[];
                if(content != null && content.Length > 0) {
                    using(var stream = new MemoryStream(content, 0, content.Length)) {
                        string fileFormat = GetFileFormat(stream);
                        if(!string.IsNullOrEmpty(fileFormat)) {
                            return ContentTypeHelper.GetContentType("." + fileFormat);
                        }
                    }
                }
            }

            return base.GetStreamContentType(entity, propertyName);
        }

        /// <summary>
        /// Prepares a name for a quoted Content-Disposition value: control characters are dropped,
        /// and quotes and backslashes are escaped, so a"b\c becomes a\"b\\c. Null or empty gives an
        /// empty string.
        /// </summary>
        private static string QuoteFileName(string fileName) {
            if (string.IsNullOrEmpty(fileName)) return string.Empty;
            StringBuilder builder = new StringBuilder(fileName.Length);
            foreach (char c in fileName) {
                if (char.IsControl(c)) continue;
                if (c == '"' || c == '\\') builder.Append('\\');
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Image.FromStream validates the image data; any failure returns null, and the caller then
        /// falls back to the base content type.
        /// </summary>
        private static string GetFileFormat(MemoryStream stream) {
            try {
                using (var image = System.Drawing.Image.FromStream(stream, true)) {
                    var imgConverter = new ImageFormatConverter();
                    return imgConverter.ConvertToString(image.RawFormat);
                }
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the member's ValueConverter type carries
        /// DisableInDataServiceAttribute; otherwise the base decision stands.
        /// </summary>
        public override bool UseValueConverter(DevExpress.Xpo.Metadata.XPMemberInfo memberInfo) {
            ValueConverterAttribute valueConverter = (ValueConverterAttribute)memberInfo.FindAttributeInfo(typeof(ValueConverterAttribute));
            if (valueConverter != null) {
                DisableInDataServiceAttribute attribute = (DisableInDataServiceAttribute)Attribute.GetCustomAttribute(valueConverter.ConverterType, typeof(DisableInDataServiceAttribute));
                if (attribute != null) {
                    return true;
                }
            }
            return base.UseValueConverter(memberInfo);
        }
        private XafApplication xafApplication;
        public XafApplication Application { get { return xafApplication; } }
        /// <summary>
        /// Clearing the field keeps a second Dispose from disposing the application again; after
        /// disposal, Application returns null.
        /// </summary>
        public void Dispose() {
            if (xafApplication != null) {
                xafApplication.Dispose();
                xafApplication = null;
            }
        }
    }
}
