/*
 * Models the outcome of a native sync run as sealed subclasses nested in NativeSyncResult, so
 * callers branch on the concrete type. Failed and InsufficientRights carry the exception that
 * caused them. Success carries a flag for folders that are still preparing.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
    public class SyncErrorOccured : Exception
    {
        public SyncErrorOccured(string message) : base(message)
        { }
    }

    public class NativeSyncResult
    {
        public NativeSyncResult()
        { }

        public sealed class Failed : NativeSyncResult
        {
            public readonly Exception Exception;

            public Failed(Exception exception)
            {
                Exception = exception;
            }
        }

        public sealed class InsufficientRights : NativeSyncResult
        {
            public readonly Exception Exception;

            public InsufficientRights(Exception exception)
            {
                Exception = exception;
            }
        }

        public sealed class Skip : NativeSyncResult
        {
            public Skip() { }
        }

        public sealed class Interrupted : NativeSyncResult
        {
            public Interrupted() { }
        }

        public sealed class Disabled : NativeSyncResult
        {
            public Disabled() { }
        }

        public sealed class Success : NativeSyncResult
        {
            public readonly bool HasPreparingFolders;

            /// <summary>
            /// Defaults to false, so new Success() means no folders are still preparing.
            /// </summary>
            public Success(bool hasPreparingFolders = false) => HasPreparingFolders = hasPreparingFolders;

            /// <summary>
            /// base.ToString() gives the nested type's full name, e.g.
            /// "QuabeRia.Apps.Common.Utils.NativeSyncResult+Success-&gt;HasPreparingFolders:
            /// False".
            /// </summary>
            public override string ToString() => base.ToString() + "->HasPreparingFolders: " + HasPreparingFolders;
        }
    }
}
