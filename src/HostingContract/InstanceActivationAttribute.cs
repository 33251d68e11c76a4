using System;

namespace Cydemex.TalroZa.HostingContract
{
    /// <summary>
    /// Names a type in an instance assembly that the service activates in the instance domain.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class InstanceActivationAttribute : Attribute
    {
        public InstanceActivationAttribute(Type activationType)
        {
            this.ActivationType = activationType;
        }

        public Type ActivationType { get; private set; }
    }
}
