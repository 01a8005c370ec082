// Stand-in for the classroom state manager (STM) and the classroom server behind it. One
// StateServer, in one process, keeps the classrooms, their users and sessions and each user's
// properties; each user connects for an IStateManager of their own, and every connection is handed
// the same objects. Each operation does its work, then raises its event, synchronously, on every
// connection whose user is in that classroom. The public methods of StateServer are the host's side.
using System;
using System.Collections.Generic;
using STM.Enums;
using STM.Objects;
using STM.Util;

namespace STM {
    public interface IStateManager {
        void WhoAmI(ref IUser user);
        ClassRoomList ClassRoomListInterface { get; }
        ICommonOperations CommonOperationsInterface { get; }
        IAudioOperations AudioOperationsInterface { get; }
        Events Events { get; }
    }

    public interface ICommonOperations {
        Events Events { get; }
        void SendObject(IClassRoom cr, IUser destination, object obj);
        void CreateSession(IClassRoom cr, string id, SessionType type);
        void DeleteSession(IClassRoom cr, ISession session);
        void AddUserToSession(IClassRoom cr, ISession session, IUser user);
        void SetState(IClassRoom cr, IUser user, PropertyBag props);
        void RemoveState(IClassRoom cr, IUser user, PropertyBag props);
    }

    public interface IAudioOperations {
        void StartAudio(IClassRoom cr, ISession session, PropertyBag props);
        void SetProperties(IClassRoom cr, IItem target, IItem session, PropertyBag props, UtilPropertySetType type);
    }

    public class Events {
        public delegate void STMUserObjectReceived(IUser sender, IClassRoom cr, object obj);
        public delegate void STMClassRoomUserChanged(IClassRoom cr, IUser user, StateOperation operation);
        public delegate void STMClassRoomSessionChanged(IClassRoom cr, ISession session, StateOperation operation);
        public delegate void STMSessionUserChanged(IClassRoom cr, ISession session, IUser user, StateOperation operation);
        public delegate void STMUserPropertyChanged(IClassRoom cr, IUser user, string property, IStateList list, StateOperation operation);

        public event STMUserObjectReceived eventUserObjectReceived;
        public event STMClassRoomUserChanged eventClassRoomUserChanged;
        public event STMClassRoomSessionChanged eventClassRoomSessionChanged;
        public event STMSessionUserChanged eventSessionUserChanged;

        private readonly Dictionary<string, STMUserPropertyChanged> hooks = new Dictionary<string, STMUserPropertyChanged>();

        public void HookProperty(string property, STMUserPropertyChanged handler) {
            STMUserPropertyChanged hooked;
            hooks.TryGetValue(property, out hooked);
            hooks[property] = hooked + handler;
        }

        public void UnhookProperty(string property, STMUserPropertyChanged handler) {
            STMUserPropertyChanged hooked;
            if (hooks.TryGetValue(property, out hooked))
                hooks[property] = hooked - handler;
        }

        internal void RaiseUserObjectReceived(IUser sender, IClassRoom cr, object obj) {
            eventUserObjectReceived?.Invoke(sender, cr, obj);
        }

        internal void RaiseClassRoomUserChanged(IClassRoom cr, IUser user, StateOperation operation) {
            eventClassRoomUserChanged?.Invoke(cr, user, operation);
        }

        internal void RaiseClassRoomSessionChanged(IClassRoom cr, ISession session, StateOperation operation) {
            eventClassRoomSessionChanged?.Invoke(cr, session, operation);
        }

        internal void RaiseSessionUserChanged(IClassRoom cr, ISession session, IUser user, StateOperation operation) {
            eventSessionUserChanged?.Invoke(cr, session, user, operation);
        }

        internal void RaiseUserPropertyChanged(IClassRoom cr, IUser user, string property, IStateList list, StateOperation operation) {
            STMUserPropertyChanged hooked;
            if (hooks.TryGetValue(property, out hooked))
                hooked?.Invoke(cr, user, property, list, operation);
        }
    }

    public class StateServer {
        private readonly List<Connection> connections = new List<Connection>();

        public IClassRoom CreateClassRoom(string name) {
            ClassRoom cr = new ClassRoom(name);
            ClassRooms.Add(cr);
            return cr;
        }

        public IStateManager Connect(IUser user) {
            Connection connection = new Connection(this, user);
            connections.Add(connection);
            return connection;
        }

        public void AddUser(IClassRoom cr, IUser user) {
            cr.UserListInterface.Add(user);
            Raise(cr, user, true, e => e.RaiseClassRoomUserChanged(cr, user, StateOperation.Add));
        }

        /// <summary>
        /// The user who leaves hears it too.
        /// </summary>
        public void RemoveUser(IClassRoom cr, IUser user) {
            cr.UserListInterface.Remove(user);
            Raise(cr, user, true, e => e.RaiseClassRoomUserChanged(cr, user, StateOperation.Remove));
        }

        public ISession CreateSession(IClassRoom cr, string id, SessionType type) {
            Session session = new Session(id);
            ((ClassRoom)cr).Sessions.Add(session);
            Raise(cr, null, true, e => e.RaiseClassRoomSessionChanged(cr, session, StateOperation.Add));
            return session;
        }

        public void DeleteSession(IClassRoom cr, ISession session) {
            ClassRoom room = cr as ClassRoom;
            if (room != null && room.Sessions.Remove(session))
                Raise(cr, null, true, e => e.RaiseClassRoomSessionChanged(cr, session, StateOperation.Remove));
        }

        public void AddUserToSession(IClassRoom cr, ISession session, IUser user) {
            session.UserListInterface.Add(user);
            Raise(cr, null, true, e => e.RaiseSessionUserChanged(cr, session, user, StateOperation.Add));
        }

        public void RemoveUserFromSession(IClassRoom cr, ISession session, IUser user) {
            session.UserListInterface.Remove(user);
            Raise(cr, null, true, e => e.RaiseSessionUserChanged(cr, session, user, StateOperation.Remove));
        }

        internal void SendObject(IUser sender, IClassRoom cr, IUser destination, object obj) {
            Raise(cr, destination, false, e => e.RaiseUserObjectReceived(sender, cr, obj));
        }

        /// <summary>
        /// Sets (Add) or removes (Remove) each property in the user's state list. Only the user's
        /// own connections hear of a property that is not VisibleToAll.
        /// </summary>
        internal void SetState(IClassRoom cr, IUser user, PropertyBag props, StateOperation operation) {
            StateList list = (StateList)user.StateListInterface;
            foreach (KeyValuePair<string, object> property in props) {
                if (operation == StateOperation.Add)
                    list[property.Key] = property.Value;
                else
                    list.Remove(property.Key);

                Raise(cr, user, props.VisibleToAll, e => e.RaiseUserPropertyChanged(cr, user, property.Key, list, operation));
            }
        }

        internal ClassRoomList ClassRooms { get; } = new ClassRoomList();

        // Raises on the connections of user, and with toAll on those of every user in the classroom;
        // a user who is in no classroom (cr null) hears only of their own doings.
        private void Raise(IClassRoom cr, IUser user, bool toAll, Action<Events> raise) {
            foreach (Connection connection in connections) {
                if (connection.Me == user || (toAll && cr != null && cr.UserListInterface.Contains(connection.Me)))
                    raise(connection.Events);
            }
        }
    }

    /// <summary>
    /// One user's connection to the StateServer.
    /// </summary>
    internal class Connection : IStateManager, ICommonOperations, IAudioOperations {
        private readonly StateServer server;
        private readonly Events events = new Events();

        internal Connection(StateServer server, IUser me) {
            this.server = server;
            Me = me;
        }

        internal IUser Me { get; }

        public void WhoAmI(ref IUser user) {
            user = Me;
        }

        public ClassRoomList ClassRoomListInterface { get { return server.ClassRooms; } }
        public ICommonOperations CommonOperationsInterface { get { return this; } }
        public IAudioOperations AudioOperationsInterface { get { return this; } }
        public Events Events { get { return events; } }

        public void SendObject(IClassRoom cr, IUser destination, object obj) {
            server.SendObject(Me, cr, destination, obj);
        }

        public void CreateSession(IClassRoom cr, string id, SessionType type) {
            server.CreateSession(cr, id, type);
        }

        public void DeleteSession(IClassRoom cr, ISession session) {
            server.DeleteSession(cr, session);
        }

        public void AddUserToSession(IClassRoom cr, ISession session, IUser user) {
            server.AddUserToSession(cr, session, user);
        }

        public void SetState(IClassRoom cr, IUser user, PropertyBag props) {
            server.SetState(cr, user, props, StateOperation.Add);
        }

        public void RemoveState(IClassRoom cr, IUser user, PropertyBag props) {
            server.SetState(cr, user, props, StateOperation.Remove);
        }

        public void StartAudio(IClassRoom cr, ISession session, PropertyBag props) {
            ((Session)session).AudioProperties = props;
        }

        /// <summary>
        /// Stores the properties in the target user's state list.
        /// </summary>
        public void SetProperties(IClassRoom cr, IItem target, IItem session, PropertyBag props, UtilPropertySetType type) {
            server.SetState(cr, (IUser)target, props, StateOperation.Add);
        }
    }
}
