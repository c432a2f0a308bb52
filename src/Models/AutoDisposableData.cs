/*
 * Wraps a value with an expiry time compared against local DateTime.Now: once that time is
 * reached, Value returns the type's default and IsExpired is true.
 */
using System;

namespace net.xBei.Models;

public class AutoDisposableData<TData>
{
    private readonly TData data;
    private readonly DateTime expires;

    public AutoDisposableData(TData data, DateTime expires)
    {
        this.data = data;
        this.expires = expires;
    }
    public TData? Value
    {
        get
        {
            return expires <= DateTime.Now ? default(TData) : data;
        }
    }

    public bool IsExpired
    {
        get { return expires <= DateTime.Now; }
    }
}
