namespace AldeVel
{
    /// <summary>A positional command: travels as {command, args:[...]}.</summary>
    public class Request
    {
        public string command { get; private set; }
        public object[] args { get; private set; }
        protected Request(object command, params object[] args) { this.command = (string)command; this.args = args; }
    }

    public sealed class Request<T1> : Request
    {
        public Request(T1 command) : base(command) { }
    }

    public sealed class Request<T1, T2> : Request
    {
        public Request(T1 command, T2 first) : base(command, first) { }
    }

    public sealed class Request<T1, T2, T3> : Request
    {
        public Request(T1 command, T2 first, T3 second) : base(command, first, second) { }
    }

    public sealed class Request<T1, T2, T3, T4> : Request
    {
        public Request(T1 command, T2 first, T3 second, T4 third) : base(command, first, second, third) { }
    }
}
