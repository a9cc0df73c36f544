using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System;
using System.Reflection;

namespace Halfling.Graphics
{
    [DefaultSerializer]
    public class MaterialInterfaceSerializer
    {
        public virtual bool CanWrite(Type type)
        {
            return type == typeof(IMaterial);
        }
        public virtual void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
        {
            if (node is not OTGroupNode group)
                group = OTGroupNode.Replace(node);

            var material = (IMaterial)obj;

            if(material.Shader != null)
            {
                s.WriteToPath(group, "Shader", material.Shader);

                if(material.ShaderConstants != null)
                {
                    foreach(var ((constantID, constantType), value) in material.ShaderConstants)
                    {
                        // Constants the shader doesn't define are skipped, so they drop out of the
                        // saved text.
                        if(material.Shader.DefinesConstant(constantID, constantType))
                            s.WriteToPath(group, constantID.GetConstantName(constantType), value);
                    }
                }
            }
            else if(group.Contains("Shader"))
            {
                group["Shader"].Parent.LocalChildren.Remove("Shader");
            }

            // An existing entry is rewritten even when the value is null or default, so an old
            // value can't linger.
            if (material.Texture != null || group.Contains("Texture"))
                s.WriteToPath(group, "Texture", material.Texture, typeof(Texture), WriteFlags.None);

            if (material.TargetBlendMode != TargetBlendMode.AlphaBlend || group.Contains("TargetBlendMode"))
                s.WriteToPath(group, "TargetBlendMode", material.TargetBlendMode);

            // This runs after the earlier writes on purpose, because they change the group's count
            // and so the default colour compared against here.
            if(!material.Color.Equals(GetDefaultColor(group)) || group.Contains("Color"))
                s.WriteToPath(group, "Color", material.Color);
        }

        private static Color GetDefaultColor(OTGroupNode group)
        {
            // An empty group defaults to Zero and a group with entries defaults to White, so
            // moving this check earlier changes which colour gets written.
            return group.Count != 0 ? Color.White : Color.Zero;
        }
    }
}
