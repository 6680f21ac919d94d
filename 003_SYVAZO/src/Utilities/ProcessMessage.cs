using System;

namespace SYVAZO.Utilities
{
    ///Used to provide a status message for some process
    public class ProcessMessage
    {
        protected string _text;
        protected Exception _exception;

        /// Return the message text, which may be empty
        public string Text
        {
            get
            {
                // A null message passed to the constructor reads back as empty text.
                return _text ?? "";
            }
        }

        /// Return the exception, which may be null
        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        /// Initialize the message object
        public ProcessMessage(string message)
        {
            _text = message;
        }

        /// Create a message from an exception
        public ProcessMessage(Exception ex)
        {
            _exception = ex;

            var entries = new System.Collections.Generic.List<string>();
            string header = "Exception";

            // The body runs at least once, so ex must not be null; the first entry is labelled
            // Exception, every deeper one InnerException.
            do
            {
                entries.Add($"{header}: {ex.Message}{(string.IsNullOrWhiteSpace(ex.StackTrace) ? "" : ", StackTrace: " + ex.StackTrace)}");

                ex = ex.InnerException;
                header = "InnerException";
            }
            while (ex != null);

            // Entries are joined with CRLF, outermost exception first.
            _text = string.Join("\r\n", entries.ToArray());
        }
    }
}
