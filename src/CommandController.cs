/*
 * Registers command description types under numeric ids and hands out pooled instances of them.
 * LoadDescs takes a container's ordered type list, assigns ids from the container's StartId upward
 * and creates one CmdDescPool per type; Init does this for the controller's own assembly starting
 * at 0. GetCmd and GetDesc draw from a type's pool and create a new instance only when the pool is
 * empty, and ReturnDesc puts instances back for reuse. Handler types from LoadHandlers are shared
 * by all pools and are attached only when an instance is constructed, so load them before a type's
 * first instance is created.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System;
using System.Diagnostics;
using System.Threading;
using SM_Core;

namespace FenteFen
{
    #region + CommandController +

    internal class CommandController : DescContainer
    {
        #region + Static and Constants +

        /// <summary>
        /// These read static pool counters, so they sum every pool of every controller.
        /// </summary>
        public static int TotalCreated
        {
            get { return CmdDescPool.TotalCreated; }
        }

        public static int TotalUsed
        {
            get { return CmdDescPool.TotalUsed; }
        }

        public static int TotalReturned
        {
            get { return CmdDescPool.TotalReturned; }
        }

        #endregion

        #region + Constructor +

        /// <summary>
        /// StartId 0 means Init numbers this assembly's descriptions from 0. Another container must
        /// start past that range, because a reused id makes LoadDescs throw from Dictionary.Add.
        /// </summary>
        public CommandController()
            : base(0)
        {
            m_typeToInt = new Dictionary<Type, int>();
            m_intToType = new Dictionary<int, Type>();
            m_descAll = new List<Type>();
            m_descPool = new Dictionary<Type, CmdDescPool>();
            m_loadedAssemblies = new List<DescContainer>();
        }

        #endregion

        #region + Public Methods +

        /// <summary>
        /// Returns null for a type that was never loaded. Otherwise it returns a pooled instance,
        /// or a new one with its handler attached when the pool is empty; the caller should hand it
        /// back through ReturnDesc.
        /// </summary>
        public T GetCmd<T>()
            where T : CmdDesc
        {
            if (!m_descPool.ContainsKey(typeof(T)))
                return null;

            return (T)m_descPool[typeof(T)].GetObject();
        }

        /// <summary>
        /// Maps a wire id back to its type. For example, with StartId 0, id 0 is the first type
        /// GetDescriptions listed; an unknown id yields null.
        /// </summary>
        public CmdDesc GetDesc(int descType)
        {
            if (!m_intToType.ContainsKey(descType))
                return null;

            return GetDesc(m_intToType[descType]);
        }

        public CmdDesc GetDesc(Type descType)
        {
            if (!m_descPool.ContainsKey(descType))
                return null;

            return m_descPool[descType].GetObject();
        }

        /// <summary>
        /// Null or unregistered instances are logged and rejected with false. Otherwise the pool's
        /// result is passed on, which is true even when the instance was already queued.
        /// </summary>
        public bool ReturnDesc(CmdDesc desc)
        {
            if (desc == null)
            {
                Logger.LogError("Returned desc is null!");
                return false;
            }

            if (!m_descPool.ContainsKey(desc.GetType()))
            {
                Logger.LogError("Unrecognized desc " + desc.GetType());
                return false;
            }

            return m_descPool[desc.GetType()].ReturnObject(desc);
        }

        /// <summary>
        /// -1 marks a type that LoadDescs never registered.
        /// </summary>
        public int GetId(Type cmdDesc)
        {
            if (!m_typeToInt.ContainsKey(cmdDesc))
                return -1;

            return m_typeToInt[cmdDesc];
        }

        public void Init()
        {
            LoadDescs(this);
        }

        /// <summary>
        /// Loading is keyed on the container's runtime type, so a second container of the same
        /// class is ignored even when it is a different instance.
        /// </summary>
        public void LoadDescs(DescContainer descContainer)
        {
            if (this.m_loadedAssemblies.Find(c => Equals(c.GetType(), descContainer.GetType())) != null)
                return;

            List<Type> descList = descContainer.GetDescriptions();
            int currentId = descContainer.StartId;
            foreach (Type i in descList)
            {
                // Dictionary.Add throws when a type or id is already present, for example when two
                // containers' id ranges overlap. Entries added before the throw remain, and the
                // container is not recorded as loaded.
                m_typeToInt.Add(i, currentId);
                m_intToType.Add(currentId, i);
                m_descPool.Add(i, new CmdDescPool(i));
                currentId++;
            }
            m_descAll.AddRange(descList);

            this.m_loadedAssemblies.Add(descContainer);
        }

        /// <summary>
        /// Scans the whole assembly for CmdHandlerBase subclasses and adds them to the static list
        /// that every pool consults. Instances already created keep whatever handler they had.
        /// </summary>
        public void LoadHandlers(Assembly assembly)
        {
            CmdDescPool.UpdateAssembly(assembly);
        }

        public Type[] GetAllDesc()
        {
            return m_descAll.ToArray();
        }

        [DebuggerStepThrough]
        [Conditional("LOGGER_DEBUG_ENABLE")]
        private void LogLoaded(DescContainer from, List<Type> descs)
        {
            if (descs.Count == 0)
                return;

            descs.Aggregate("Loaded from '" + from.GetType().Name + "' Descs:" + Environment.NewLine, (current, t) => current + ("\t" + t + "   AssemblyType=" + GetId(t) + "\n"));
        }

        [DebuggerStepThrough]
        [Conditional("LOGGER_DEBUG_ENABLE")]
        private static void Log(string msg)
        {

        }

        #endregion

        #region + Private Fields +

        private Dictionary<Type, CmdDescPool> m_descPool;
        private Dictionary<Type, int> m_typeToInt;
        private Dictionary<int, Type> m_intToType;
        private List<Type> m_descAll;
        private List<DescContainer> m_loadedAssemblies;

        #endregion
        #region + Nested

        /// <summary>
        /// One FIFO queue of reusable instances per description type, with per-pool counters and
        /// totals shared across all pools.
        /// </summary>
        private class CmdDescPool
        {
            #region + Static and Constants +

            private readonly Queue<CmdDesc> m_container = new Queue<CmdDesc>();

            /// <summary>
            /// This list is static, so LoadHandlers on any controller affects the pools of every
            /// controller.
            /// </summary>
            private static List<Type> m_handlers = new List<Type>();

            private static int m_totalCreated = 0, m_totalUsed = 0, m_totalReturned = 0;

            #endregion

            #region + Public properties (set) +
            #endregion

            #region + Public properties (get) +

            public int Count
            {
                get { return m_container.Count; }
            }

            public int Created
            {
                get { return m_created; }
            }

            public int Used
            {
                get { return m_used; }
            }

            public int Returned
            {
                get { return m_returned; }
            }

            public static int TotalCreated
            {
                get { return m_totalCreated; }
            }

            public static int TotalUsed
            {
                get { return m_totalUsed; }
            }

            public static int TotalReturned
            {
                get { return m_totalReturned; }
            }

            #endregion

            #region + Constructor +

            public CmdDescPool(Type type)
            {
                this.m_type = type;
            }

            #endregion

            #region + PublicMethods +

            public CmdDesc GetObject()
            {
                // Only the queue is locked, so the counters updated outside it and the static
                // totals shared by all pools are counted atomically.
                using (DdMonitor.Lock(m_container, false))
                {
                    if (m_container.Count > 0)
                    {
                        m_used++;
                        Interlocked.Increment(ref m_totalUsed);
                        return m_container.Dequeue();
                    }
                }

                Interlocked.Increment(ref m_created);
                Interlocked.Increment(ref m_totalCreated);

                // The count only grows, so the warning fires on the tenth creation and on every
                // creation after it. Repeated warnings show instances being taken faster than they
                // come back.
                if (m_created >= 10)
                {
                    SM_Core.Logger.LogWarning("CI", "Already created " + m_created + " objects of type " + m_type + ". Used " + m_used + ", returned " + m_returned);
                }

                // Creation happens outside the lock, so two threads can both find the queue empty
                // and each build its own instance.
                return Create(m_type);
            }

            /// <summary>
            /// An instance already in the queue is not enqueued twice, so a double return can't
            /// hand one object to two callers. The check scans the whole queue, and true is
            /// returned either way.
            /// </summary>
            public bool ReturnObject(CmdDesc obj)
            {
                using (DdMonitor.Lock(m_container, false))
                {
                    if (!m_container.Contains(obj))
                    {
                        m_returned++;
                        Interlocked.Increment(ref m_totalReturned);
                        m_container.Enqueue(obj);
                        return true;
                    }
                }

                return true;
            }

            public static void UpdateAssembly(Assembly assembly)
            {
                // Every call appends, so loading the same assembly twice lists its handlers twice.
                // Lookup takes the first match, so the result is unchanged.
                m_handlers.AddRange(assembly.GetTypes().Where(c => c.IsSubclassOf(typeof(CmdHandlerBase))));
            }

            #endregion

            #region + Private Methods +

            /// <summary>
            /// Uses the type's public parameterless constructor; First throws
            /// InvalidOperationException when there is none. A handler, when one is found, is built
            /// the same way and linked to the description in both directions.
            /// </summary>
            private CmdDesc Create(Type typeDesc)
            {
                var typeConstructors = typeDesc.GetConstructors();
                var desc = (CmdDesc)typeConstructors.First(c => c.GetParameters().Length == 0).Invoke(new object[0]);

                var handler = FindHandlerForCmd(typeDesc, m_handlers);
                if (Equals(handler, null))
                    return desc;

                ConstructorInfo[] handlerConstructors = handler.GetConstructors();
                // A handler type without a public parameterless constructor is skipped silently,
                // and the description is returned with no handler.
                foreach (ConstructorInfo c in handlerConstructors)
                {
                    if (c.GetParameters().Length == 0)
                    {
                        CmdHandlerBase hndlr = (CmdHandlerBase)c.Invoke(new object[0]);
                        hndlr.SetDesc(desc);
                        desc.Handler = hndlr;
                        break;
                    }
                }

                return desc;
            }

            /// <summary>
            /// Only handler types whose direct base is itself below CmdHandlerBase are considered,
            /// so a class deriving straight from CmdHandlerBase never matches. The first match in
            /// list order wins.
            /// </summary>
            private Type FindHandlerForCmd(Type cmdDesc, List<Type> from)
            {
                foreach (var handlerType in from)
                {
                    var baseType = handlerType.BaseType;
                    if (Equals(baseType, null) || !(baseType.IsSubclassOf(typeof(CmdHandlerBase))))
                        continue;

                    //Ищем базовый тип, пока не дойдем до класса, наследуемого от CmdHandlerBase
                    if (FindHandlerRecursive(cmdDesc, baseType))
                        return handlerType;
                }

                return null;
            }

            /// <summary>
            /// Walks up the base chain looking for a generic type with exactly one type argument
            /// equal to the description type. For example, for H : G&lt;CmdPingDesc&gt; with
            /// G&lt;T&gt; below CmdHandlerBase, the first step sees G&lt;CmdPingDesc&gt; and
            /// returns true; a chain that reaches object without such a type returns false.
            /// </summary>
            private bool FindHandlerRecursive(Type cmdDesc, Type baseType)
            {
                if (baseType.IsGenericType && baseType.GetGenericArguments().Count() == 1)
                {
                    if (Equals(baseType.GetGenericArguments()[0], cmdDesc))
                        return true;
                }

                if (!Equals(baseType.BaseType, null))
                    return FindHandlerRecursive(cmdDesc, baseType.BaseType);

                return false;
            }

            #endregion

            #region + Private Fields +

            private Type m_type;

            /// <summary>
            /// m_used and m_returned change under the queue lock, while m_created is changed by
            /// Interlocked outside it.
            /// </summary>
            private int m_created, m_used, m_returned;

            #endregion
        }

        #endregion
    }

    #endregion
}
