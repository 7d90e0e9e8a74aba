/*
 * Extension helpers that refill observable collections in place and convert transforms between a
 * flat 16-number list and Rhino's 4x4 matrix, in both directions.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;
using System.Linq;
using System;

using Forma.Elements;

using Transform = Rhino.Geometry.Transform;

namespace FormaRhinoCore
{
	public static class Extensions
	{
		// Adapted from https://stackoverflow.com/a/3210914 and https://stackoverflow.com/a/7212796
		public static void Sort<TSource, TKey>(this ObservableCollection<TSource> source, Func<TSource, TKey> keySelector, bool isNatural = true)
		{
			// The sorted copy is taken before Clear, since clearing first would leave nothing to
			// sort; observers see one clear and then one add per item.
			var sortedData = source.OrderBy(keySelector).ToArray();
			source.Clear();

			foreach (var d in sortedData)
				source.Add(d);
		}

		public static void AddRange<TSource>(this ObservableCollection<TSource> source, IEnumerable<TSource> items)
		{
			foreach (var item in items)
				source.Add(item);
		}

		public static Transform TransformFromForma(this IList<double> tf)
		{
			// The list is read column by column at index column*4+row, so the translation stored
			// at indices 12, 13 and 14 becomes M03, M13 and M23.
			return new Transform()
			{
				M00 = tf[0],
				M01 = tf[4],
				M02 = tf[8],
				M03 = tf[12],
				M10 = tf[1],
				M11 = tf[5],
				M12 = tf[9],
				M13 = tf[13],
				M20 = tf[2],
				M21 = tf[6],
				M22 = tf[10],
				M23 = tf[14],
				M30 = tf[3],
				M31 = tf[7],
				M32 = tf[11],
				M33 = tf[15]
			};
		}

		public static List<double> TransformToForma(this Transform tf)
		{
			return new List<double> { tf.M00, tf.M10, tf.M20, tf.M30, tf.M01, tf.M11, tf.M21, tf.M31, tf.M02, tf.M12, tf.M22, tf.M32, tf.M03, tf.M13, tf.M23, tf.M33 };
		}

		public static Transform GetRhinoTransform(this Child c)
		{
			// A child whose transform is null is placed with the identity transform.
			return c.Transform is var tf && tf != null ? tf.TransformFromForma() : Transform.Identity;
		}
	}
}
