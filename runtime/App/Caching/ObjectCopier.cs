/*
 * Copies an object's member values onto a second instance through reflection. CopyState picks the
 * set of members from HasMessagePackAttributes, and each member in that set goes through CopyField
 * or CopyProperty: one reflective read from origin and one write to target. Members outside the
 * chosen set are not touched, so target keeps its own values for them.
 */
using System;
using MsgPack.Serialization;
using System.Reflection;

namespace App.Caching
{
    /// <summary>
    /// Copies state from one object onto another of the same type by shallow assignment, so
    /// reference members end up shared between the two.
    /// </summary>
    internal static class ObjectCopier
    {
        /// <summary>
        /// Only origin's runtime type decides which members are copied. Target must be of that type
        /// or derive from it, or the reflective set calls throw. A null origin throws at GetType.
        /// </summary>
        public static void CopyState(object origin, object target)
        {
            var type = origin.GetType();
            // If any member has a MessagePack attribute, only the attributed members are copied,
            // including non-public ones. Otherwise all public writable fields and properties are
            // copied.
            if (HasMessagePackAttributes(type))
            {
                CopyMessagePackFields(origin, target, type);
            }
            else
            {
                CopyFieldsAndProps(origin, target, type);
            }
        }

        static void CopyFieldsAndProps(object origin, object target, Type type)
        {
            // Public instance fields declared on base classes are returned as well, so inherited
            // public state is copied too.
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                // Const and readonly fields cannot be set, so they are skipped.
                if (!field.IsLiteral && !field.IsInitOnly)
                {
                    CopyField(origin, target, field);
                }
            }

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                // Read-only and write-only properties are skipped. A writable property runs its
                // setter on target, so any side effect of that setter happens during the copy.
                if (prop.CanRead && prop.CanWrite)
                {
                    CopyProperty(origin, target, prop);
                }
            }
        }

        /// <summary>
        /// Fields are checked before properties, and the first attribute found returns true. A type
        /// with no attributed member returns false and falls back to the public copy.
        /// </summary>
        static bool HasMessagePackAttributes(Type type)
        {
            // The search covers non-public members too, so one attributed private field is enough
            // to switch the copy mode.
            var fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var properties = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            foreach (var field in fields)
            {
                if (field.GetCustomAttribute<MessagePackMemberAttribute>() != null)
                {
                    return true;
                }
            }

            foreach (var prop in properties)
            {
                if (prop.GetCustomAttribute<MessagePackMemberAttribute>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both loops copy every attributed member whatever its visibility, so a private
        /// [MessagePackMember] field is copied while an unattributed public one keeps target's
        /// value.
        /// </summary>
        static void CopyMessagePackFields(object origin, object target, Type type)
        {
            var fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var att = field.GetCustomAttribute<MessagePackMemberAttribute>();
                if (att != null)
                {
                    CopyField(origin, target, field);
                }
            }

            var properties = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                var att = prop.GetCustomAttribute<MessagePackMemberAttribute>();
                if (att != null)
                {
                    CopyProperty(origin, target, prop);
                }
            }
        }

        /// <summary>
        /// Value types are boxed on read and unboxed on write, so structs are copied by value while
        /// class instances end up referenced by both objects.
        /// </summary>
        static void CopyField(object origin, object target, FieldInfo field)
        {
            object objOrigin = field.GetValue(origin);
            field.SetValue(target, objOrigin);
        }

        /// <summary>
        /// The copy goes through the property's getter and setter, so computed properties run their
        /// accessor code during the copy.
        /// </summary>
        static void CopyProperty(object origin, object target, PropertyInfo prop)
        {
            object objOrigin = prop.GetValue(origin);
            object objTarget = prop.GetValue(target);
            prop.SetValue(target, objOrigin);
        }

        static bool CanBeJustAssigned(object origin, object target, Type type)
        {
            if (type == typeof(string))
            {
                return true;
            }
            if (type.IsPrimitive)
            {
                return true;
            }
            if (origin == null)
            {
                return true;
            }
            if (target == null)
            {
                return true;
            }
            if (type.IsArray)
            {
                return true;
            }

            return false;
        }
    }
}
