// Stands in for the Battlehub runtime editor: the inspector's component editors and the component
// descriptors that list their properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Battlehub.RTEditor
{
    /// <summary>A property row of the inspector: its label, the edited components and member.</summary>
    public class PropertyDescriptor
    {
        public readonly string Label;
        public readonly object[] Targets;
        public readonly MemberInfo MemberInfo;
        public readonly string Tooltip;

        public PropertyDescriptor(string label, object[] targets, MemberInfo memberInfo, string tooltip = null)
        {
            Label = label;
            Targets = targets;
            MemberInfo = memberInfo;
            Tooltip = tooltip;
        }
    }

    internal interface IComponentDescriptor
    {
        Type ComponentType { get; }
        PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter);
    }

    /// <summary>Lists the inspector properties of a component of type T.</summary>
    public abstract class ComponentDescriptorBase<T> : IComponentDescriptor
    {
        Type IComponentDescriptor.ComponentType
        {
            get { return typeof(T); }
        }

        public abstract PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter);
    }

    /// <summary>
    /// The inspector's editor of a component: its properties are those its descriptor (a
    /// ComponentDescriptorBase of its type, found in the loaded assemblies) returns.
    /// </summary>
    public class ComponentEditor
    {
        private static readonly Dictionary<Type, Type> descriptorTypes = new Dictionary<Type, Type>();

        public Component[] Components { get; private set; }

        /// <summary>The properties the descriptor listed; empty when there is none.</summary>
        public PropertyDescriptor[] Properties { get; private set; }

        internal ComponentEditor(Component component)
        {
            Components = new Component[] { component };
            Properties = new PropertyDescriptor[0];
            Type descriptorType = DescriptorTypeFor(component.GetType());
            if (descriptorType != null)
            {
                IComponentDescriptor descriptor = (IComponentDescriptor)Activator.CreateInstance(descriptorType);
                Properties = descriptor.GetProperties(this, null) ?? new PropertyDescriptor[0];
            }
        }

        internal static bool HasDescriptor(Component component)
        {
            return component != null && DescriptorTypeFor(component.GetType()) != null;
        }

        private static Type DescriptorTypeFor(Type componentType)
        {
            Type found;
            if (descriptorTypes.TryGetValue(componentType, out found))
            {
                return found;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.IsAbstract || !typeof(IComponentDescriptor).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    for (Type b = type.BaseType; b != null; b = b.BaseType)
                    {
                        if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(ComponentDescriptorBase<>)
                            && b.GetGenericArguments()[0] == componentType)
                        {
                            found = type;
                        }
                    }
                }
            }
            descriptorTypes[componentType] = found;
            return found;
        }
    }
}
