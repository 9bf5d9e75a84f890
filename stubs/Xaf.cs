// Stand-in for the application framework (DevExpress.ExpressApp*, DevExpress.Persistent.Base).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Security.Strategy;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Persistent.Base {
    public interface IFileData { string FileName { get; } }
    public class ImageEditorAttribute : Attribute { }
    public static class ValueManager {
        public static Type ValueManagerType { get; set; }
    }
}

namespace DevExpress.ExpressApp.DC {
    public interface ITypeInfo { IMemberInfo FindMember(string name); }
    public interface IMemberInfo { bool IsVisible { get; } }
}

namespace DevExpress.ExpressApp.Utils {
    public class SafeExecutor(object owner) {
        public void Dispose(IDisposable disposable) {
            try { disposable?.Dispose(); } catch { }
        }
    }
    public class WcfInstanceContextValueManager<ValueType> { }
    // Named options, a line each: "name=value" at the root, "path/name=value" below it.
    public class SettingsStorageOnString {
        readonly Dictionary<string, string> options = new Dictionary<string, string>();
        public void SetContentFromString(string content) {
            foreach (string[] option in content.Split('\n').Select(line => line.TrimEnd('\r').Split(new[] { '=' }, 2)).Where(option => option.Length == 2)) {
                options[option[0]] = option[1];
            }
        }
        public string LoadOption(string optionPath, string optionName) {
            options.TryGetValue((optionPath + "/" + optionName).TrimStart('/'), out string value);
            return value;
        }
    }
    public static class ObjectSerializer {
        public static void ReadObjectPropertyValues(SettingsStorageOnString storage, object obj) {
            foreach (PropertyInfo property in obj.GetType().GetProperties().Where(p => p.CanWrite)) {
                string value = storage.LoadOption("", property.Name);
                if (value != null) property.SetValue(obj, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }
        }
    }
}

namespace DevExpress.ExpressApp {
    public interface IObjectSpace : IDisposable { }
    public class XafApplication : IDisposable {
        public IObjectLayer ObjectLayer { get; set; }
        public SecurityStrategy Security { get; set; }
        public event EventHandler Disposed;
        public virtual void Setup() { }
        /// <summary>
        /// The body is empty in this stub, while the real XafApplication checks the application
        /// against its database here.
        /// </summary>
        public void CheckCompatibility() { }
        public IObjectSpace CreateObjectSpace() {
            SecuritySystemUser user = Security?.User;
            return new XPObjectSpace(new UnitOfWork(user == null ? ObjectLayer : new SecuredObjectLayer(ObjectLayer, user)));
        }
        public void Logon() { Security?.Logon(); }
        public void LogOff() { Security?.LogOff(); }
        /// <summary>
        /// This stub only raises Disposed, while the real XafApplication also releases its own
        /// resources.
        /// </summary>
        public void Dispose() { Disposed?.Invoke(this, EventArgs.Empty); }
    }
    public class XafTypesInfo {
        public static readonly XafTypesInfo Instance = new XafTypesInfo();
        public ITypeInfo FindTypeInfo(Type type) => new XPClassInfo(type);
    }
}

namespace DevExpress.ExpressApp.Xpo {
    public class XPObjectSpace(Session session) : IObjectSpace {
        public Session Session => session;
        public void Dispose() { session.Dispose(); }
    }
}

namespace DevExpress.ExpressApp.Security.Strategy {
    public class SecuritySystemUser(string userName, string password, params Type[] readableTypes) {
        public Guid Oid { get; } = Guid.NewGuid();
        public string UserName => userName;
        public string Password => password;
        public bool CanRead(Type type) => readableTypes.Any(t => t.IsAssignableFrom(type));
    }
}

namespace DevExpress.ExpressApp.Security {
    public class AuthenticationStandardLogonParameters {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
    public class SecurityStrategy(params SecuritySystemUser[] users) {
        public AuthenticationStandardLogonParameters LogonParameters { get; } = new AuthenticationStandardLogonParameters();
        public SecuritySystemUser User { get; private set; }
        public object UserId => User?.Oid;
        public void Logon() {
            // Matches the user against the constructor's list by plain name and password, while
            // the real strategy authenticates against stored users.
            User = users.FirstOrDefault(u => u.UserName == LogonParameters.UserName && u.Password == LogonParameters.Password) ?? throw new AuthenticationException("Wrong user name or password.");
        }
        public void LogOff() { User = null; }
    }
    // The logged-on user's view of the object layer.
    class SecuredObjectLayer(IObjectLayer layer, SecuritySystemUser user) : IObjectLayer {
        public Type[] Types => layer.Types;
        public IList GetObjects(Type type) => user.CanRead(type) ? layer.GetObjects(type) : throw new ObjectLayerSecurityException("Reading " + type.Name + " objects is denied to " + user.UserName + ".");
    }
}
