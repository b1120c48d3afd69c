using System;

namespace Ixtarex.Templates
{
    /// <summary>
    /// Marks a member that templates do not save.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TemplateIgnoreAttribute : Attribute
    {
        public TemplateIgnoreAttribute()
        {
        }

        public TemplateIgnoreAttribute(bool ignore)
        {
        }
    }
}

namespace Ixtarex.Engine
{
    /// <summary>
    /// Names a component in the editor's menu; the flag says whether it may be added more than once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute
    {
        public ComponentAttribute(string menuPath, bool allowMultiple)
        {
        }
    }

    /// <summary>
    /// Marks a class or event that scripts can reach.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event)]
    public class ScriptableAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a string property that holds a file path, with its description and filter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FileNameAttribute : Attribute
    {
        public FileNameAttribute(string description, string filter)
        {
        }
    }
}
