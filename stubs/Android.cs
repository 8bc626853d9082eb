// Stand-in for the engine's Android bridge (UnityEngine): compile-only. The scripts reach it only
// on Android, and this stand-in's platform is a desktop one, so every member returns a default.
using System;

#pragma warning disable CS8981 // the engine's own lower-case type name

namespace UnityEngine
{
    public struct jvalue { }

    public class AndroidJavaObject
    {
        public IntPtr GetRawClass() { return IntPtr.Zero; }
        public IntPtr GetRawObject() { return IntPtr.Zero; }
        /// <summary>
        /// Gives default(T) without invoking anything, unlike Unity, which calls the named Java
        /// method.
        /// </summary>
        public T Call<T>(string methodName, params object[] args) { return default(T); }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { }

        public T GetStatic<T>(string fieldName) { return default(T); }
    }

    public static class AndroidJNI
    {
        public static IntPtr GetStaticMethodID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
        public static IntPtr GetMethodID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
        public static IntPtr GetObjectClass(IntPtr obj) { return IntPtr.Zero; }
        public static IntPtr CallStaticObjectMethod(IntPtr clazz, IntPtr methodID, jvalue[] args) { return IntPtr.Zero; }
        public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return IntPtr.Zero; }
        public static string CallStringMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return null; }
        public static string GetStringUTFChars(IntPtr str) { return null; }
        public static void DeleteLocalRef(IntPtr obj) { }
    }

    public static class AndroidJNIHelper
    {
        /// <summary>
        /// Each argument becomes an empty jvalue here, unlike Unity, which converts every argument
        /// to its JNI value.
        /// </summary>
        public static jvalue[] CreateJNIArgArray(object[] args) { return new jvalue[args.Length]; }
        public static void DeleteJNIArgArray(object[] args, jvalue[] jniArgs) { }
        public static IntPtr GetMethodID(IntPtr javaClass, string methodName) { return IntPtr.Zero; }
    }
}
