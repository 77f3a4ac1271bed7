/*
 * Collects every CmdDesc subclass in the assembly of the container's runtime type and returns them
 * in a fixed order, which CommandController turns into consecutive ids starting at StartId. Types
 * with AssemblyIndexOrder come first, by ascending index. Types with neither attribute follow, by
 * ordinal name, and then DescVersionOrder types, grouped by ascending version and sorted by name
 * within each group. Adding or renaming a type can therefore shift the ids of every type after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteFen
{
    public class DescContainer
    {
        #region + Static and Constants +

        #endregion

        #region + Constructor +

        /// <summary>
        /// Protected, so each assembly supplies a subclass, and that subclass's runtime type
        /// decides which assembly is scanned.
        /// </summary>
        protected DescContainer(
            int startId)
        {
            this.StartId = startId;
        }
        #endregion

        #region + Public properties (set) +
        #endregion

        #region + Public properties (get) +

        public int StartId { get; private set; }

        #endregion

        #region + PublicMethods +

        public List<Type> GetDescriptions()
        {
            List<Type> sorted = new List<Type>();

            // For example, A[index 1], B[index 0], C unattributed, D[version 2] and E[version 1]
            // come out as B, A, C, E, D and take ids 0 to 4 when StartId is 0.
            var cmdTypes = GetType().Assembly.GetTypes().Where(c => c.IsSubclassOf(typeof(CmdDesc))).ToList();
            var forSorting = new List<KeyValuePair<Type, int>>();
            var versionedCmd = new Dictionary<int, List<Type>>();
            foreach (var key in cmdTypes)
            {
                var ai = Attribute.GetCustomAttribute(key, typeof(AssemblyIndexOrderAttribute))
                    as AssemblyIndexOrderAttribute;
                var dv = Attribute.GetCustomAttribute(key, typeof(DescVersionOrderAttribute))
                    as DescVersionOrderAttribute;

                // A type that has both attributes is placed once, in the ordered list.
                if (ai != null)
                {
                    forSorting.Add(new KeyValuePair<Type, int>(key, ai.AssemblyIndexOrder));
                }
                else if (dv != null)
                {
                    if (!versionedCmd.ContainsKey(dv.DescVersion))
                        versionedCmd[dv.DescVersion] = new List<Type>();

                    versionedCmd[dv.DescVersion].Add(key);
                }
            }

            Sort(forSorting);

            //Высокий приоритет
            sorted.AddRange(forSorting.Select(c => c.Key));

            //Низкий приоритет (+ сортировка по имени типа)
            List<Type> other = cmdTypes.Where(c => !sorted.Contains(c)).Where(c => !versionedCmd.Any(t => t.Value.Contains(c))).ToList();
            other.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.Ordinal));

            sorted.AddRange(other);

            //Сортируем версионированные типы
            var versions = new List<KeyValuePair<int, List<Type>>>(versionedCmd.Count);
            foreach (var key in versionedCmd)
            {
                versions.Add(key);
            }
            versions.Sort((x, y) => x.Key != y.Key ? x.Key < y.Key ? -1 : 1 : 0);
            foreach (var key in versions)
            {
                var typeList = key.Value;
                typeList.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.Ordinal));

                sorted.AddRange(typeList);
            }

            return sorted;
        }

        #endregion

        #region + Private Methods +

        /// <summary>
        /// Insertion sort by ascending Value. It shifts only on a strictly greater value, so equal
        /// indices keep the order GetTypes returned them in.
        /// </summary>
        private void Sort(List<KeyValuePair<Type, int>> list )
        {
            for (var i = 0; i < list.Count; i++)
            {
                var key = list[i];
                var j = i - 1;
                while (j >= 0 && list[j].Value  > key.Value)
                {
                    list[j + 1] = list[j];
                    j = j - 1;
                }
                list[j + 1] = key;
            }
        }
        #endregion
    }
}
