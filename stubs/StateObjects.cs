// Stand-in for the classroom state manager's (STM) objects, enums and property bag: the users,
// sessions and classrooms that the StateServer keeps, each user with a list of its properties.
using System.Collections.Generic;
using CMCCommon;
using STM.Enums;
using STM.Util;

namespace STM.Enums {
    public enum StateOperation { Add, Remove }

    public enum UserType { Student, Teacher }

    public enum SessionType { CallSession, GroupSession }

    public enum UtilPropertySetType { Self }
}

namespace STM.Util {
    public class PropertyBag : Dictionary<string, object> {
        public bool VisibleToAll { get; set; }

        public void SetProperty(string key, object value) {
            this[key] = value;
        }
    }
}

namespace STM.Objects {
    public interface IItem {
    }

    public interface IStateList {
        /// <summary>
        /// null when the property is not set.
        /// </summary>
        object GetProperty(string name);
    }

    public interface IUser : IItem {
        UserType Type { get; }
        IStateList StateListInterface { get; }
    }

    public interface ISession : IItem {
        string SessionId { get; }
        UserList UserListInterface { get; }
    }

    public interface IClassRoom {
        string Name { get; }
        UserList UserListInterface { get; }
    }

    public class UserList : List<IUser> {
        public IUser GetUserInterface(int index) {
            return this[index];
        }
    }

    public class ClassRoomList : List<IClassRoom> {
        public IClassRoom GetClassRoomInterface(int index) {
            return this[index];
        }
    }

    public class StateList : Dictionary<string, object>, IStateList {
        public object GetProperty(string name) {
            object value;
            TryGetValue(name, out value);
            return value;
        }
    }

    public class User : IUser {
        private readonly StateList states = new StateList();

        public User(string name, UserType type) {
            Type = type;
            states[CMCCommonDefs.CMC_USER_PROP_NAME] = name;
        }

        public UserType Type { get; }
        public IStateList StateListInterface { get { return states; } }
    }

    public class Session : ISession {
        public Session(string id) {
            SessionId = id;
        }

        public string SessionId { get; }
        public UserList UserListInterface { get; } = new UserList();

        /// <summary>
        /// The properties that StartAudio started the session's audio with; null until then.
        /// </summary>
        public PropertyBag AudioProperties { get; internal set; }
    }

    public class ClassRoom : IClassRoom {
        public ClassRoom(string name) {
            Name = name;
        }

        public string Name { get; }
        public UserList UserListInterface { get; } = new UserList();
        public List<ISession> Sessions { get; } = new List<ISession>();
    }
}
