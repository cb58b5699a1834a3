/*
 * Creates one shared instance of T lazily through reflection, with double-checked locking so that
 * concurrent first accesses build it only once.
 */
using System;
using System.Reflection;

namespace Weldania.Extractor
{
    public class Singleton<T> where T : class
    {
        protected static T instance = null;
        protected static object SyncRoot = new object();

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (instance == null)
                        {
                            // Private and protected parameterless constructors are found too, so T
                            // can hide its constructor from other callers.
                            var tmpConstructor = typeof(T).GetConstructor(
                                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                                null, new Type[] { }, null);

                            if (tmpConstructor == null)
                            {
                                throw new Exception(string.Format("{0} has no default constructor", typeof(T).ToString()));
                            }

                            // The as-cast cannot fail here, because the constructor belongs to T.
                            instance = tmpConstructor.Invoke(new object[] { }) as T;
                        }
                    }
                }

                return instance;
            }
        }
    }
}
