/*
 * Delegate shapes for factories and promises; evaluators receive resolve and reject callbacks, and
 * rejection errors travel as plain objects.
 */
using System;

namespace bralatra.type
{
    public delegate T Factory<T>();
    public delegate T Factory<T,R>( R requester );


    public delegate void PromiseEvaluator<T>(Action<T> resolve, Action<Object> reject);

    public delegate void PromiseEvaluator<I,O>( I value,Action<O> resolve, Action<Object> reject);
    public delegate void PromiseResolved<T>(T value);
    public delegate void PromiseRejected( Object error );

}
