namespace io.api
{
    /// <summary>
    /// 收鈔器: base for note acceptors, handed to ioBoard.connect by the caller.
    /// </summary>
    public class NoteIn : Device
    {
        public virtual string Reset()
        {
            return "virtual";
        }

        public virtual string Accept()
        {
            return "virtual";
        }

        public virtual string Reject()
        {
            return "virtual";
        }
    }
}
