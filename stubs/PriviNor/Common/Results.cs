// Stand-in for PriviNor.Common.Results of the CFX Manager assemblies: the outcome of an
// operation with its message and code. A new result starts failed until it is set to success.
using System.Text;

namespace PriviNor.Common
{
    public enum ResultCode { Success, FileNotFound }

    public class Results
    {
        private bool m_Success;
        private readonly StringBuilder m_MessageBuilder = new StringBuilder();

        public Results()
            : this(false)
        {
        }

        public Results(bool success)
        {
            m_Success = success;
        }

        public string Message
        {
            get { return m_MessageBuilder.ToString(); }
            set { m_MessageBuilder.Length = 0; m_MessageBuilder.Append(value); }
        }

        public ResultCode ResultCode { get; set; }

        public StringBuilder MessageBuilder
        {
            get { return m_MessageBuilder; }
        }

        public bool IsSuccess() { return m_Success; }
        public bool IsFailed() { return !m_Success; }
        public void SetSuccess() { m_Success = true; }
        public void SetFailed() { m_Success = false; }

        public void SetFailed(string message)
        {
            m_Success = false;
            Message = message;
        }
    }
}
