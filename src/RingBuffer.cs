/*
 * Two fixed-size circular queues in which Fore is the next write slot and Back is the oldest
 * entry; adding when full drops the oldest entry. ReuseRingPool hands out objects from a
 * caller-supplied array, while RingPool stores the values it is given.
 */
using System;

class ReuseRingPool
{
	public Object[]	Pool;
	public int		Fore;
	public int		Back;

	public ReuseRingPool(Object[] PreallocatedPool)
	{
		Pool = PreallocatedPool;
		Fore = 0;
		Back = 0;
	}

	public int Size()
	{
		// Adding Pool.Length keeps the difference non-negative; with length 21, Fore 3 and Back 18
		// give 6.
		return (Fore - Back + Pool.Length) % Pool.Length;
	}

	public void Clear()
	{
		Fore = 0;
		Back = 0;
	}

	public Object Add()
	{
		// The object already in the slot is returned for the caller to fill, not replaced.
		Object preallocated = Pool[Fore];

		Fore = (Fore + 1) % Pool.Length;

		if (Fore == Back)
			Back = (Back + 1) % Pool.Length; // Remove oldest.

		return preallocated;
	}

	public Object Pop()
	{
		if (Size() > 0)
		{
			Object Preallocated = Pool[Back];
			Back = (Back + 1) % Pool.Length;
			return Preallocated;
		}

		return null;
	}
}

class RingPool
{
    object[] Pool;
    int Fore;
    int Back;

    public RingPool(int Capacity)
    {
        // One slot always stays empty to tell full from empty, so Capacity values need one more.
        Pool = new Object[Capacity + 1];
        Fore = 0;
        Back = 0;
    }

    public int Size()
    {
        return (Fore - Back + Pool.Length) % Pool.Length;
    }

    public void Clear()
    {
        Fore = 0;
        Back = 0;
        Array.Clear(Pool, 0, Pool.Length);
    }

    public void Add(object Val)
    {
        Pool[Fore] = Val;
        Fore = (Fore + 1) % Pool.Length;
        if (Fore == Back)
            Back = (Back + 1) % Pool.Length; // Remove oldest.
    }

    public object Pop()
    {
        if (Size() > 0)
        {
            Object Val = Pool[Back];
            // Clearing the slot drops the reference, so the pool keeps no popped value.
            Pool[Back] = null;
            Back = (Back + 1) % Pool.Length;
            return Val;
        }
        return null;
    }
}
