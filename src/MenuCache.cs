/*
 * Keeps menu data from Api in static lists, with LoadedAt recording when they were filled. Load
 * fetches everything into locals before replacing any field, so a failure fetching categories or
 * dishes leaves the whole cache as it was.
 */
using System;
using System.Collections.Generic;

namespace DalriBex.Catering
{
    internal static class MenuCache
    {
        public static List<Category> Categories = new List<Category>();
        public static List<Dish> Dishes = new List<Dish>();
        public static List<string> Labels = new List<string>();
        public static List<string> VoidReasons = new List<string>();
        public static DateTime LoadedAt = DateTime.MinValue;

        public static bool Stale
        {
            // After Invalidate, LoadedAt is MinValue, so the elapsed time is huge and this reads
            // true. A load from 11 minutes ago is also stale.
            get { return Dishes.Count == 0 || (DateTime.Now - LoadedAt).TotalMinutes > 10; }
        }

        public static void Invalidate()
        {
            LoadedAt = DateTime.MinValue;
        }

        public static void Load()
        {
            List<Category> c = Api.Categories();
            List<Dish> d = Api.Dishes();

            List<string> labels;
            // If labels fail, the current list is kept rather than failing the whole load.
            try { labels = Api.RemarkLabels(); }
            catch { labels = Labels; }

            List<string> reasons;
            try { reasons = Api.VoidReasons(); }
            catch { reasons = VoidReasons; }

            Categories = c;
            Dishes = d;
            Labels = labels;
            VoidReasons = reasons;
            LoadedAt = DateTime.Now;
        }
    }
}
