/*
 * Keeps one reusable array per requested length, so Alloc calls with the same length share one
 * instance, and Expire drops arrays not requested recently.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TemporalArrayPool<T>
{
	private class ArrayEntry
	{
		public T[]	array;
		public int	lifeTime;
	}

	/// <summary>
	/// Alloc resets the count to 8, so an array left unused for eight Expire calls is released.
	/// </summary>
	private const int			kInitialLifeTime = 8;
	private Dictionary<int, ArrayEntry>		mLengthToArray = new Dictionary<int, ArrayEntry>();
	private List<int>			mExpiredArrays = new List<int>();

	public TemporalArrayPool()
	{
	}

	public T[]	AllocWithInitialArray(T[] initArray, int offset, int length)
	{
		var a = Alloc(length);
		// Overwrites the shared array, which earlier callers of this length also hold.
		Array.Copy(initArray, offset, a, 0, length);
		return a;
	}

	public T[]	Alloc(int length)
	{
		ArrayEntry entry;
		if (mLengthToArray.TryGetValue(length, out entry))
		{
			entry.lifeTime = kInitialLifeTime;
		}
		else
		{
			entry = new ArrayEntry()
			{
				array = new T[length],
				lifeTime = kInitialLifeTime
			};
			mLengthToArray[length] = entry;
		}
		return entry.array;
	}

	public void	Expire()
	{
		foreach (var it in mLengthToArray)
		{
			var entry = it.Value;
			// Keys are removed after the loop because removing during enumeration would throw.
			if (--entry.lifeTime <= 0)
			{
				mExpiredArrays.Add(it.Key);
				Array.Clear(it.Value.array, 0, it.Value.array.Length);
			}
		}

		for (int i = 0; i < mExpiredArrays.Count; ++i)
		{
			mLengthToArray.Remove(mExpiredArrays[i]);
		}
		mExpiredArrays.Clear();
	}

}
