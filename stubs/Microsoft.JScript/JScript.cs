// Stand-in for the JScript .NET runtime (Microsoft.JScript.dll), which exists only in the .NET
// Framework. It holds just the members that WriteSubstInstDir calls: an engine with its stack of
// scopes, late binding by reflection, JScript's equality, conversions and String.replace, and
// ActiveXObject, which finds the class that a ProgID names instead of asking COM for it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        private readonly Stack<ScriptObject> scopes = new Stack<ScriptObject>();
        private readonly RegExpConstructor regExpConstructor = new RegExpConstructor();

        // The assemblies named are those of the .NET Framework; the stand-in resolves no names
        // through them, so they are not loaded.
        public static GlobalScope CreateEngineAndGetGlobalScope(bool fast, String[] assemblyNames)
        {
            GlobalScope globals = new GlobalScope(null, new VsaEngine());
            globals.engine.PushScriptObject(globals);
            return globals;
        }

        public RegExpConstructor GetOriginalRegExpConstructor()
        {
            return regExpConstructor;
        }

        public void PushScriptObject(ScriptObject obj)
        {
            scopes.Push(obj);
        }

        public ScriptObject PopScriptObject()
        {
            return scopes.Pop();
        }

        public ScriptObject ScriptObjectStackTop()
        {
            return scopes.Peek();
        }
    }
}

namespace Microsoft.JScript
{
    public abstract class ScriptObject
    {
        public VsaEngine engine;
    }

    public interface IActivationObject
    {
        Object GetDefaultThisObject();
    }

    public class GlobalScope : ScriptObject, IActivationObject
    {
        public GlobalScope(GlobalScope parent, VsaEngine engine)
        {
            this.engine = engine;
        }

        public Object GetDefaultThisObject()
        {
            return this;
        }
    }

    public class ScriptFunction : ScriptObject
    {
        internal readonly MethodInfo method;

        internal ScriptFunction(MethodInfo method, VsaEngine engine)
        {
            this.method = method;
            this.engine = engine;
        }
    }

    public sealed class JSLocalField
    {
        public JSLocalField(String name, RuntimeTypeHandle handle, int slotNumber)
        {
        }
    }

    public static class FunctionDeclaration
    {
        // The function is compiled already: its declaration binds the name to the method of the
        // declaring type; the text and the locals only describe it.
        public static ScriptFunction JScriptFunctionDeclaration(RuntimeTypeHandle handle, String name,
            String method_name, String[] formal_parameters, JSLocalField[] fields,
            bool must_save_stack_locals, bool hasArgumentsObject, String text, Object declaringObject,
            VsaEngine engine)
        {
            return new ScriptFunction(Type.GetTypeFromHandle(handle).GetMethod(method_name), engine);
        }
    }

    public static class Import
    {
        // Names are bound by reflection here, not through the engine's scopes, so an imported
        // namespace needs no entry.
        public static void JScriptImport(String name, VsaEngine engine)
        {
        }
    }

    [Flags]
    public enum JSFunctionAttributeEnum
    {
        HasThisObject = 1,
        HasEngine = 2,
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class JSFunctionAttribute : Attribute
    {
        public readonly JSFunctionAttributeEnum attributeValue;

        public JSFunctionAttribute(JSFunctionAttributeEnum value)
        {
            attributeValue = value;
        }
    }

    public class RegExpConstructor
    {
        public RegExpObject Construct(String pattern, bool ignoreCase, bool global, bool multiline)
        {
            RegexOptions options = RegexOptions.ECMAScript;
            if (ignoreCase)
                options |= RegexOptions.IgnoreCase;
            if (multiline)
                options |= RegexOptions.Multiline;
            return new RegExpObject(new Regex(pattern, options), global);
        }
    }

    public class RegExpObject
    {
        internal readonly Regex regex;
        internal readonly bool global;

        internal RegExpObject(Regex regex, bool global)
        {
            this.regex = regex;
            this.global = global;
        }
    }

    // The methods of JScript's String.prototype, called by LateBinding on a string.
    internal static class StringPrototype
    {
        // A global pattern replaces every match, any other the first. In the replacement, "$$" is a
        // dollar sign, "$&" the match, "$`" and "$'" the text before and after it, "$n" and "$nn"
        // a group; any other "$" stays as it is.
        public static String replace(Object thisob, Object regExp, Object replacement)
        {
            String input = Convert.ToString(thisob, true);
            String text = Convert.ToString(replacement, true);
            RegExpObject pattern = (RegExpObject)regExp;
            return pattern.regex.Replace(input, match => Regex.Replace(text, @"\$([$&`']|\d\d?)", dollar =>
            {
                String code = dollar.Groups[1].Value;
                switch (code)
                {
                    case "$": return "$";
                    case "&": return match.Value;
                    case "`": return input.Substring(0, match.Index);
                    case "'": return input.Substring(match.Index + match.Length);
                }
                int group = int.Parse(code);
                if (group > 0 && group < match.Groups.Count)
                    return match.Groups[group].Value;
                group /= 10;
                if (code.Length == 2 && group > 0 && group < match.Groups.Count)
                    return match.Groups[group].Value + code[1];
                return dollar.Value;
            }), pattern.global ? -1 : 1);
        }
    }

    public sealed class LateBinding
    {
        public Object obj;
        private readonly String name;

        public LateBinding(String name)
        {
            this.name = name;
        }

        // Reads the named property of obj; one that it lacks reads as undefined (null).
        public Object GetNonMissingValue()
        {
            PropertyInfo property = obj.GetType().GetProperty(name);
            return property == null ? null : property.GetValue(obj);
        }

        public Object Call(Object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            if (obj is String)
                return typeof(StringPrototype).GetMethod(name)
                    .Invoke(null, new Object[] { obj }.Concat(arguments).ToArray());
            return obj.GetType().GetMethod(name).Invoke(obj, arguments);
        }

        // With brackets, val[arguments[0]]: the file indexes the array of command line arguments.
        public static Object CallValue(Object thisob, Object val, Object[] arguments, bool construct,
            bool brackets, VsaEngine engine)
        {
            return ((Array)val).GetValue(System.Convert.ToInt32(arguments[0]));
        }
    }

    public class Equality
    {
        public Equality(int operatorTok)
        {
        }

        // JScript's loose ==: a number against a number or a string compares as numbers, other
        // values by value. Where the file compares with !=, it negates the result itself.
        public bool EvaluateEquality(Object v1, Object v2)
        {
            if (Convert.IsNumber(v1) || Convert.IsNumber(v2))
                return Convert.ToNumber(v1) == Convert.ToNumber(v2);
            return Object.Equals(v1, v2);
        }
    }

    public static class StrictEquality
    {
        // ===: numbers of any .NET type compare by value, other values of one type by value.
        public static bool JScriptStrictEquals(Object v1, Object v2)
        {
            if (Convert.IsNumber(v1) && Convert.IsNumber(v2))
                return Convert.ToNumber(v1) == Convert.ToNumber(v2);
            return Object.Equals(v1, v2);
        }
    }

    public static class Convert
    {
        internal static bool IsNumber(Object value)
        {
            TypeCode code = Type.GetTypeCode(value == null ? null : value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        internal static double ToNumber(Object value)
        {
            String text = value as String;
            if (text == null)
                return value == null ? double.NaN : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            double number;
            if (text.Trim() == "")
                return 0;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN;
        }

        public static Object ToObject(Object value, VsaEngine engine)
        {
            return value;
        }

        // An object converts through ToString, which a COM stand-in overrides to give its default
        // property.
        public static String ToString(Object value, bool explicitOK)
        {
            if (value == null)
                return "undefined";
            if (value is bool)
                return (bool)value ? "true" : "false";
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool ToBoolean(Object value, bool explicitConversion)
        {
            if (value == null)
                return false;
            if (value is String)
                return ((String)value).Length > 0;
            if (IsNumber(value))
            {
                double number = ToNumber(value);
                return number != 0 && !double.IsNaN(number);
            }
            return !(value is bool) || (bool)value;
        }
    }

    public static class GlobalObject
    {
        public static ActiveXObjectConstructor ActiveXObject
        {
            get { return new ActiveXObjectConstructor(); }
        }
    }

    public class ActiveXObjectConstructor
    {
        // There is no COM here: the ProgID "Library.Class" names the class Library.Class of the
        // assembly Library.
        public Object CreateInstance(params Object[] args)
        {
            String progID = Convert.ToString(args[0], true);
            String library = progID.Substring(0, progID.IndexOf('.'));
            return Activator.CreateInstance(Type.GetType(progID + ", " + library, true));
        }
    }
}
