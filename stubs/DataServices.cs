// Stand-in for WCF Data Services 5 (System.Data.Services): configuration, the host and its request pipeline.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Data.Services.Common {
    public enum DataServiceProtocolVersion { V1, V2, V3 }
}

namespace System.Data.Services {
    [Flags] public enum EntitySetRights { None, ReadSingle, ReadMultiple, All = 63 }
    public enum ServiceOperationRights { None, All }
    public enum ServiceActionRights { None, Invoke }

    public class DataServiceBehavior {
        public bool AcceptAnyAllRequests, AcceptProjectionRequests, AcceptCountRequests, AcceptReplaceFunctionInQuery, AcceptSpatialLiteralsInQuery;
        public Common.DataServiceProtocolVersion MaxProtocolVersion;
    }
    public class DataServiceConfiguration {
        internal readonly Dictionary<string, EntitySetRights> entitySetRules = new Dictionary<string, EntitySetRights>();
        public readonly DataServiceBehavior DataServiceBehavior = new DataServiceBehavior();
        public bool DisableValidationOnMetadataWrite, UseVerboseErrors;
        public void SetEntitySetAccessRule(string name, EntitySetRights rights) { entitySetRules[name] = rights; }
        /// <summary>
        /// This stub ignores the rule and keeps no service operation rules, while the real
        /// DataServiceConfiguration records them.
        /// </summary>
        public void SetServiceOperationAccessRule(string name, ServiceOperationRights rights) { }
        public void SetServiceActionAccessRule(string name, ServiceActionRights rights) { }
    }

    public class DataServiceOperationContext {
        public Uri AbsoluteRequestUri;
        public WebHeaderCollection RequestHeaders;
    }
    public class ProcessRequestArgs { public DataServiceOperationContext OperationContext; }
    public class HandleExceptionArgs {
        public Exception Exception { get; set; }
        public int ResponseStatusCode => (Exception as DataServiceException)?.StatusCode ?? 500;
    }
    public class DataServiceException(int statusCode, string errorCode, string message, string messageXmlLang, Exception innerException) : InvalidOperationException(message, innerException) {
        public DataServiceException(int statusCode, string message) : this(statusCode, null, message, null, null) { }
        public int StatusCode => statusCode;
    }

    [ServiceContract]
    public interface IRequestHandler {
        [OperationContract, WebInvoke(UriTemplate = "*", Method = "*")]
        Stream ProcessRequest();
    }
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public abstract class DataService<T> : IRequestHandler {
        static readonly Dictionary<Type, DataServiceConfiguration> configurations = new Dictionary<Type, DataServiceConfiguration>();

        /// <summary>
        /// Treats every HTTP method as a read and answers only an entity set, one key or a member's
        /// $value, always as JSON or raw bytes. The real DataService also handles queries, writes
        /// and OData formats.
        /// </summary>
        public Stream ProcessRequest() {
            WebOperationContext context = WebOperationContext.Current;
            context.OutgoingResponse.ContentType = "application/json";
            object result;
            try {
                DataServiceConfiguration config;
                lock (configurations) {
                    if (!configurations.TryGetValue(GetType(), out config)) {
                        configurations[GetType()] = config = new DataServiceConfiguration();
                        GetType().GetMethod("InitializeService", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.Invoke(null, new object[] { config });
                    }
                }
                UriTemplateMatch request = context.IncomingRequest.UriTemplateMatch;
                OnStartProcessingRequest(new ProcessRequestArgs { OperationContext = new DataServiceOperationContext { AbsoluteRequestUri = request.RequestUri, RequestHeaders = context.IncomingRequest.Headers } });
                Match path = Regex.Match(Uri.UnescapeDataString(request.RequestUri.AbsolutePath.Substring(request.BaseUri.AbsolutePath.Length)), @"^/?(\w+)(?:\(([^)]*)\))?(?:/(\w+)/\$value)?/?$");
                string entitySet = path.Groups[1].Value, key = path.Groups[2].Success ? path.Groups[2].Value : null;
                if (!config.entitySetRules.TryGetValue(entitySet, out EntitySetRights rights)) config.entitySetRules.TryGetValue("*", out rights);
                if (!path.Success || (rights & (key == null ? EntitySetRights.ReadMultiple : EntitySetRights.ReadSingle)) == 0) throw ResourceNotFound(entitySet);
                result = Read(entitySet, key, path.Groups[3].Success ? path.Groups[3].Value : null);
            } catch (Exception e) {
                HandleExceptionArgs args = new HandleExceptionArgs { Exception = e };
                HandleException(args);
                context.OutgoingResponse.StatusCode = (HttpStatusCode)args.ResponseStatusCode;
                result = new { error = args.Exception.Message };
            } finally {
                (this as IDisposable)?.Dispose();
            }
            return new MemoryStream(result as byte[] ?? Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result)));
        }
        protected virtual void OnStartProcessingRequest(ProcessRequestArgs args) { }
        protected virtual void HandleException(HandleExceptionArgs args) { }
        // The data layer's part: a stream's bytes, or an object to write as JSON.
        protected abstract object Read(string entitySet, string key, string streamMember);
        protected static DataServiceException ResourceNotFound(string segment) => new DataServiceException(404, "Resource not found for the segment '" + segment + "'.");
    }

    public class DataServiceHost(Type serviceType, Uri[] baseAddresses) : WebServiceHost(serviceType, baseAddresses) { }
}
