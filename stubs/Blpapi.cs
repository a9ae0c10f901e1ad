// Stand-in for the BLPAPI .NET library (Bloomberglp.Blpapi), which no registry serves: only the
// members the plug-in calls, on a schemaless element tree. Session reaches the service stand-in
// (EmrsBulkService.cs) in-process instead of over the network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace Bloomberglp.Blpapi {
    /// <summary>
    /// A name that compares by value
    /// </summary>
    public class Name {
        private readonly string _name;

        public Name(string name) {
            _name = name;
        }

        public override bool Equals(object obj) {
            return obj is Name n && n._name == _name;
        }

        public override int GetHashCode() {
            return _name.GetHashCode();
        }

        public override string ToString() {
            return _name;
        }
    }

    /// <summary>
    /// Correlates a request with the messages answering it; the caller's object, if any, comes
    /// back on them
    /// </summary>
    public class CorrelationID {
        public bool IsObject { get; }
        public object Object { get; }

        public CorrelationID() {
        }

        public CorrelationID(object obj) {
            IsObject = true;
            Object = obj;
        }
    }

    /// <summary>
    /// A node of a request or message: named sub-elements, a scalar value, or an array of values
    /// (scalars or elements)
    /// </summary>
    public class Element {
        private readonly List<Element> _elements = new List<Element>();
        private readonly List<object> _values = new List<object>();

        internal string Name { get; }

        internal Element(string name) {
            Name = name;
        }

        /// <summary>
        /// The sub-element of that name, made empty where it is missing
        /// </summary>
        public Element GetElement(string name) {
            var e = _elements.Find(x => x.Name == name);

            if (e == null) {
                e = new Element(name);
                _elements.Add(e);
            }

            return e;
        }

        internal bool HasElement(string name) {
            return _elements.Exists(x => x.Name == name);
        }

        public void SetElement(string name, string value) {
            SetValue(name, value);
        }

        public void SetElement(string name, int value) {
            SetValue(name, value);
        }

        public void SetElement(string name, bool value) {
            SetValue(name, value);
        }

        private void SetValue(string name, object value) {
            var e = GetElement(name);
            e._values.Clear();
            e._values.Add(value);
        }

        /// <summary>
        /// Appends a scalar value to this array
        /// </summary>
        internal void AppendValue(object value) {
            _values.Add(value);
        }

        /// <summary>
        /// Appends a new element to this array and returns it
        /// </summary>
        public Element AppendElement() {
            var e = new Element(Name);
            _values.Add(e);
            return e;
        }

        public int NumValues {
            get {
                return _values.Count;
            }
        }

        public string GetValueAsString(int index) {
            return Convert.ToString(_values[index]);
        }

        public Element GetValueAsElement(int index) {
            return (Element)_values[index];
        }

        public int GetElementAsInt32(string name) {
            return Convert.ToInt32(Scalar(name));
        }

        public string GetElementAsString(string name) {
            return Convert.ToString(Scalar(name));
        }

        public bool GetElementAsBool(string name) {
            return Convert.ToBoolean(Scalar(name));
        }

        private object Scalar(string name) {
            var e = _elements.Find(x => x.Name == name);

            if (e == null || e._values.Count != 1)
                throw new KeyNotFoundException("Element " + Name + " has no value " + name);

            return e._values[0];
        }

        public override string ToString() {
            var sb = new StringBuilder(Name + " = {");

            foreach (var e in _elements)
                sb.Append(' ').Append(e);

            foreach (var v in _values)
                sb.Append(' ').Append(v is Element ? v : "\"" + v + "\"");

            return sb.Append(" }").ToString();
        }
    }

    /// <summary>
    /// A request to a service operation, built through its root element
    /// </summary>
    public class Request {
        internal Element Root { get; }

        internal Request(string operation) {
            Root = new Element(operation);
        }

        public Element GetElement(string name) {
            return Root.GetElement(name);
        }

        public override string ToString() {
            return Root.ToString();
        }
    }

    /// <summary>
    /// One message of an event: a type, the request's correlation id and a tree of elements
    /// </summary>
    public class Message {
        internal Element Root { get; }

        public Name MessageType { get; }
        public CorrelationID CorrelationID { get; }

        internal Message(string type, CorrelationID correlation_id) {
            MessageType = new Name(type);
            CorrelationID = correlation_id;
            Root = new Element(type);
        }

        public bool HasElement(string name) {
            return Root.HasElement(name);
        }

        public Element GetElement(string name) {
            return Root.GetElement(name);
        }

        public override string ToString() {
            return Root.ToString();
        }
    }

    public class Event {
        public enum EventType { RESPONSE, PARTIAL_RESPONSE, REQUEST_STATUS, SESSION_STATUS, SERVICE_STATUS }

        private readonly Message _message;

        public EventType Type { get; }

        internal Event(EventType type, Message message) {
            Type = type;
            _message = message;
        }

        public IEnumerable<Message> GetMessages() {
            return new[] { _message };
        }
    }

    public class Service {
        public Request CreateRequest(string operation) {
            return new Request(operation);
        }
    }

    /// <summary>
    /// A session whose requests the service stand-in answers in-process; each answer waits on
    /// the event queue until NextEvent takes it
    /// </summary>
    public class Session {
        private readonly BlockingCollection<Event> _events = new BlockingCollection<Event>();

        private EmrsBulkService _server;

        public bool Start() {
            return true;
        }

        /// <summary>
        /// Only //blp/emrsbulksvc is served; false when its catalogue can't be read
        /// </summary>
        public bool OpenService(string name) {
            if (name != EmrsBulkService.ServiceName)
                return false;

            try {
                _server = new EmrsBulkService(EmrsBulkService.CataloguePath());
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public Service GetService(string name) {
            if (_server == null || name != EmrsBulkService.ServiceName)
                throw new InvalidOperationException("Service not opened: " + name);

            return new Service();
        }

        public void SendRequest(Request request, CorrelationID correlation_id) {
            _events.Add(new Event(Event.EventType.RESPONSE, _server.Answer(request, correlation_id)));
        }

        public Event NextEvent() {
            return _events.Take();
        }

        public void Stop() {
            _events.CompleteAdding();
        }
    }
}
