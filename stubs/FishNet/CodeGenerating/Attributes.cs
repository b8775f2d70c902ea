// Stand-in for FishNet's FishNet.CodeGenerating attributes (FishNet runtime); honoured by the stand-in's member-wise serializer.
using System;

namespace FishNet.CodeGenerating
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExcludeSerializationAttribute : Attribute { }
}
