using System;

namespace Cydemex.TalroZa.Server.CommonClasses
{
    /// <summary>
    /// Handed to remote clients by reference; its lease never ends, so it lives until the service
    /// ends.
    /// </summary>
    public abstract class ReleasableMarshalByRefObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
