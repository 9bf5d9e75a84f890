// Stand-in for the ORM (DevExpress.Xpo): an in-memory object layer, metadata over reflection, the data service's read path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Services;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Exceptions {
    public class ObjectLayerSecurityException(string message) : Exception(message) { }
}

namespace DevExpress.Xpo.Metadata {
    public abstract class XPTypeInfo(MemberInfo member) {
        public Attribute FindAttributeInfo(Type attributeType) => Attribute.GetCustomAttribute(member, attributeType);
    }
    // Also the application's types info.
    public class XPClassInfo(Type type) : XPTypeInfo(type), ITypeInfo {
        public IEnumerable<XPMemberInfo> Members => type.GetProperties().Where(p => p.DeclaringType != typeof(XPBaseObject)).Select(p => new XPMemberInfo(p));
        public XPMemberInfo FindMember(string name) => Members.FirstOrDefault(m => m.Name == name);
        IMemberInfo ITypeInfo.FindMember(string name) => FindMember(name);
    }
    public class XPMemberInfo(PropertyInfo property) : XPTypeInfo(property), IMemberInfo {
        public string Name => property.Name;
        public Type MemberType => property.PropertyType;
        /// <summary>
        /// Any writable property counts as persistent here, without the Persistent and
        /// NonPersistent attributes that real XPO honours.
        /// </summary>
        public bool IsPersistent => property.CanWrite;
        public bool IsVisible => FindAttributeInfo(typeof(BrowsableAttribute)) is not BrowsableAttribute { Browsable: false };
        public object GetValue(object theObject) => property.GetValue(theObject);
    }
}

namespace DevExpress.Xpo {
    public interface IObjectLayer {
        Type[] Types { get; }
        IList GetObjects(Type type);
    }
    public class SimpleObjectLayer(params Type[] types) : IObjectLayer {
        readonly Dictionary<Type, IList> objects = types.ToDictionary(t => t, t => (IList)new ArrayList());
        public Type[] Types => objects.Keys.ToArray();
        public IList GetObjects(Type type) => objects[type];
    }
    public class Session(IObjectLayer objectLayer) : IDisposable {
        public IObjectLayer ObjectLayer { get; private set; } = objectLayer;
        public void Dispose() { ObjectLayer = null; }
    }
    public class UnitOfWork(IObjectLayer objectLayer) : Session(objectLayer) { }
    public class XPBaseObject {
        /// <summary>
        /// Adds the object to the layer at once, while real XPO objects reach storage only when
        /// saved or committed.
        /// </summary>
        public XPBaseObject(Session session) { session.ObjectLayer.GetObjects(GetType()).Add(this); }
        public XPClassInfo ClassInfo => new XPClassInfo(GetType());
        public object GetMemberValue(string propertyName) => ClassInfo.FindMember(propertyName).GetValue(this);
    }
    public class XPObject : XPBaseObject {
        /// <summary>
        /// Oid is the object's 1-based creation index within its type, so Ann Lee gets 1. Real
        /// XPObject keys are assigned by storage on save.
        /// </summary>
        public XPObject(Session session) : base(session) { Oid = session.ObjectLayer.GetObjects(GetType()).Count; }
        public int Oid { get; private set; }
    }
    public abstract class ValueConverter {
        public abstract object ConvertToStorageType(object value);
    }
    public class ValueConverterAttribute(Type converterType) : Attribute {
        public Type ConverterType => converterType;
    }

    public class XpoContext(string containerName, string namespaceName, IObjectLayer objectLayer) {
        public IObjectLayer ObjectLayer => objectLayer;
        public virtual bool ShowProperty(Type classType, string name) => new XPClassInfo(classType).FindMember(name)?.IsPersistent == true;
        public virtual string GetStreamContentType(object entity, string propertyName) => "application/octet-stream";
        public virtual bool UseValueConverter(XPMemberInfo memberInfo) => false;
    }
    public class XpoDataServiceV3(XpoContext context) : DataService<XpoContext> {
        public XpoContext Context => context;
        public virtual object Authenticate(ProcessRequestArgs args) => true;
        protected virtual UnitOfWork GetSessionCore(IObjectLayer objectLayer) => new UnitOfWork(objectLayer);
        protected override void OnStartProcessingRequest(ProcessRequestArgs args) {
            if (Authenticate(args) == null) throw new DataServiceException(401, "Unauthorized");
        }
        protected override object Read(string entitySet, string key, string streamMember) {
            Type type = Context.ObjectLayer.Types.FirstOrDefault(t => t.Name == entitySet) ?? throw ResourceNotFound(entitySet);
            IEnumerable<XPBaseObject> objects = GetSessionCore(Context.ObjectLayer).ObjectLayer.GetObjects(type).Cast<XPBaseObject>();
            if (key == null) return new { value = objects.Select(ToEntity) };
            int oid = int.Parse(key);
            XPBaseObject obj = objects.OfType<XPObject>().FirstOrDefault(o => o.Oid == oid) ?? throw ResourceNotFound(entitySet + "(" + key + ")");
            if (streamMember == null) return ToEntity(obj);
            XPMemberInfo member = obj.ClassInfo.FindMember(streamMember);
            if (member?.MemberType != typeof(byte[])) throw ResourceNotFound(streamMember);
            WebOperationContext.Current.OutgoingResponse.ContentType = Context.GetStreamContentType(obj, streamMember);
            return member.GetValue(obj) ?? new byte[0];
        }
        Dictionary<string, object> ToEntity(XPBaseObject obj) {
            Dictionary<string, object> entity = new Dictionary<string, object>();
            foreach (XPMemberInfo member in obj.ClassInfo.Members.Where(m => m.MemberType != typeof(byte[]) && Context.ShowProperty(obj.GetType(), m.Name))) {
                object value = member.GetValue(obj);
                ValueConverterAttribute converter = (ValueConverterAttribute)member.FindAttributeInfo(typeof(ValueConverterAttribute));
                entity[member.Name] = converter != null && Context.UseValueConverter(member) ? ((ValueConverter)Activator.CreateInstance(converter.ConverterType)).ConvertToStorageType(value) : value;
            }
            return entity;
        }
    }
}
