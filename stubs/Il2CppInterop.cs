/*
 * Stand-in for Il2CppInterop (runtime, injection, attributes) and the Il2CppSystem types src/ uses.
 * Every object gets a unique non-zero Pointer and is filed under it, so that the wrapper of an
 * interface that ClassInjector registered on an injected class reaches the injected object.
 */
using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _last;
        static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
            Objects.TryAdd(Pointer, this);
        }

        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref _last);
        internal static Il2CppObjectBase Find(IntPtr pointer) => Objects.GetValueOrDefault(pointer);
        internal static void Forget(Il2CppObjectBase o) => Objects.Remove(o.Pointer);

        /// <summary>Calls a method by name on the object behind a pointer, as an interface wrapper's call reaches the injected class.</summary>
        internal static object Call(IntPtr pointer, string method, params object[] args)
        {
            var o = Objects[pointer];
            return o.GetType().GetMethod(method).Invoke(o, args);
        }

        /// <summary>This object as T; for an interface injected on its class, a wrapper over the same pointer; else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase =>
            this as T ?? (ClassInjector.Implements(GetType(), typeof(T)) ? (T)Activator.CreateInstance(typeof(T), Pointer) : null);

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => new(GetType());
    }

    public sealed class Type : Object
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) : base(IntPtr.Zero) => Managed = managed;
        public string Name => Managed.Name;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public sealed class RegisterTypeOptions
    {
        public Type[] Interfaces { get; set; } = Array.Empty<Type>();
    }

    public static class ClassInjector
    {
        static readonly Dictionary<Type, Type[]> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() => RegisterTypeInIl2Cpp<T>(new());
        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) => Registered[typeof(T)] = options.Interfaces;

        internal static bool IsRegistered(Type type) => Registered.ContainsKey(type);
        internal static bool Implements(Type type, Type iface) => Registered.TryGetValue(type, out var l) && l.Contains(iface);

        /// <summary>A new native object for an injected class; the class must be registered first.</summary>
        public static IntPtr DerivedConstructorPointer<T>() =>
            IsRegistered(typeof(T)) ? Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer()
                : throw new InvalidOperationException($"{typeof(T).Name} is not registered in Il2Cpp");

        /// <summary>Nothing left to do: the object was filed under its pointer by its constructor.</summary>
        public static void DerivedConstructorBody(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj) { }
    }
}
