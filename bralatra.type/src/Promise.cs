/*
 * Implements a promise that settles once, resolved with a value or rejected with a reason, and
 * notifies subscribers through the OnResolve and OnReject events. A promise built from an
 * evaluator runs it on the thread pool and hands it the private resolve and reject; an exception
 * from the evaluator becomes a rejection. Settling changes State under a lock on the instance, and
 * Settled takes the same lock, so a subscriber either joins the events while pending or is called
 * at once. Then, Finally, All and Race build new promises that subscribe to existing ones this way
 * or through the events directly.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace bralatra.type
{
    public class Promise<T>
    {
        /// <summary>
        /// Call-Back after completion of promise
        /// </summary>
        public event PromiseResolved<T> OnResolve;

        /// <summary>
        /// Callback on rejection of promise
        /// </summary>
        public event PromiseRejected OnReject;
        
        /// <summary>
        /// Function which does the job
        /// </summary>
        private PromiseEvaluator<T> Evaluator;


        public PromiseState State { get; private set; }

        public T Value{
            get
            {
                // Reading Value before resolution, or after rejection, throws instead of returning
                // default(T).
                if(State != PromiseState.RESOLVED) throw new InvalidOperationException("promise not (yet) resolved");
                return resolvedValue;
            }
        }

        /// <summary>
        /// the value to what this is resolved
        /// </summary>
        private T resolvedValue;
        
        public object Reason
        {
            get
            {
                if(State != PromiseState.REJECTED) throw new InvalidOperationException("promise not (yet) rejected");
                return reason;
            }
        }

        /// <summary>
        /// rejection reason
        /// </summary>
        private object reason;

        /// <summary>
        /// Used by All, Race and the implicit conversion: no evaluator runs, so the promise stays
        /// pending until Resolve or Reject is called on it.
        /// </summary>
        private Promise()
        {
        }

        public Promise(PromiseEvaluator<T> evaluator) : this(evaluator,true)
        {
        }
        
        private Promise(PromiseEvaluator<T> evaluator,bool queueJob)
        {
            Evaluator = evaluator;
            
            // The evaluator runs later on a thread-pool thread, so the constructor can return
            // before it settles; Then and Finally go through Settled, which also handles a promise
            // that is already settled.
            if(queueJob){
                ThreadPool.QueueUserWorkItem((object state)=>{
                    try{
                        evaluator.Invoke(resolve,reject);
                    }catch(Exception e){
                        // A throwing evaluator rejects with the exception; if it had already
                        // resolved, the private reject ignores this.
                        reject(e);
                    }
                });
            }
        }

        /// <summary>
        /// Backs Finally: fin is attached to this promise's own events before the parent is
        /// subscribed, so it runs once this promise has settled with the parent's value or reason.
        /// </summary>
        public Promise(Promise<T> parent, Action fin)
        {
            this.OnResolve += (value) => fin();
            this.OnReject += (error) => fin();
            
            parent.Settled((value) => Resolve(value), (error) => Reject(error));
        }
        
        protected Promise(PromiseResolved<T> onResolve, PromiseRejected onReject)
        {
            OnResolve += onResolve;
            OnReject += onReject;
        }
        
        /// <summary>
        /// Used by ChainedPromise, so onReject is subscribed before the parent can pass a rejection
        /// on through Reject.
        /// </summary>
        protected Promise(PromiseRejected onReject)
        {
            OnReject += onReject;
        }


        public Promise<T> Then(PromiseResolved<T> onResolve)
        {
            // An empty rejection handler is used, so a parent's rejection still rejects the
            // returned promise but calls nothing.
            return Then(onResolve,(e)=>{});
        }
        
        public Promise<T> Then(PromiseResolved<T> onResolve, PromiseRejected onRejected)
        {
            // The chained promise is resolved with the same value before onResolve runs, so an
            // exception from onResolve cannot change it any more.
            return new ChainedPromise<T>(this,(v,res,rej)=>{
                res(v);
                onResolve(v);
            },onRejected);
        }
        
        /// <param name="action"></param>
        /// <returns>A new promise which runs action after this promise settled</returns>
        public Promise<T> Finally(Action action)
        {
            return new Promise<T>(this,action);
        }
        
        
        public Promise<S> Then<S>(PromiseEvaluator<T,S> evaluator)
        {
            // The evaluator gets the parent's value plus resolve and reject callbacks of the new
            // promise; if it calls neither, the returned promise stays pending.
            return new ChainedPromise<S>(this,evaluator,(e)=>{});
        }

        public Promise<S> Then<S>(PromiseEvaluator<T,S> evaluator,PromiseRejected rejected)
        {
            return new ChainedPromise<S>(this,evaluator,rejected);
        }
        
        /// <summary>
        /// Subscribes while pending; once settled the matching callback runs at once.
        /// </summary>
        private void Settled(PromiseResolved<T> onResolve, PromiseRejected onReject)
        {
            lock(this)
            {
                if(State == PromiseState.PENDING)
                {
                    OnResolve += onResolve;
                    OnReject += onReject;
                    return;
                }
            }
            // Runs on the calling thread once State is no longer PENDING; resolvedValue and reason
            // were set under the lock before State changed.
            if(State == PromiseState.RESOLVED) onResolve(resolvedValue); else onReject(reason);
        }

        private void resolve(T value)
        {
            lock(this){
                // Only the first settlement counts; later calls from the evaluator, All or Race
                // return silently.
                if (State != PromiseState.PENDING) return;
                State = PromiseState.RESOLVED;
                resolvedValue = value;
            }
            OnResolve?.Invoke(value);
        }
        
        private void reject(object reason)
        {
            lock(this)
            {
                if (State != PromiseState.PENDING) return;
                State = PromiseState.REJECTED;
                this.reason = reason;
            }
            OnReject?.Invoke(reason);
        }
        
        public Promise<T> Resolve(T value)
        {
            lock(this)
            {
                // Unlike the private resolve, this throws when already settled; resolve re-enters
                // the lock, which Monitor allows, so handlers raised through this path run while
                // the lock is held.
                if(State != PromiseState.PENDING) throw new InvalidOperationException("Promise already settled");
                resolve(value);
            }
            return this;
        }
        
        public Promise<T> Reject(object error)
        {
            lock(this)
            {
                if(State != PromiseState.PENDING) throw new InvalidOperationException("Promise already settled");
                reject(error);
            }
            return this;
        }
        
        /// <summary>
        /// Resolves with the values in input order once every input resolves, and rejects on the
        /// first rejection seen; an empty input resolves at once with an empty array.
        /// </summary>
        public static Promise<T[]> All( IEnumerable<Promise<T>> promises )
        {
            Promise<T>[] pp = promises.ToArray();
            T[] results = new T[pp.Length];
            // Counts resolved inputs; Interlocked is used because pending inputs resolve on other
            // threads.
            int cresolved = 0;
            
            Promise<T[]> promise = new Promise<T[]>();
            for(int i=0;i<pp.Length;i++)
            {
                Promise<T> p = pp[i];
                int n = i;
                lock(p){
                    switch(p.State)
                    {
                        case PromiseState.REJECTED:
                            // An input already rejected ends the loop, leaving later inputs
                            // unsubscribed.
                            return promise.Reject(p.Reason);
                        case PromiseState.RESOLVED:
                            results[n] = p.Value;
                            Interlocked.Increment(ref cresolved);
                            break;
                        case PromiseState.PENDING:
                            // Subscribed under lock(p), which resolve also takes before changing
                            // State, so an input cannot settle between the state check and the
                            // subscription unseen.
                            p.OnResolve += (value)=>{
                                results[n] = p.Value;
                                if(Interlocked.Increment(ref cresolved) == results.Length ) promise.resolve(results);
                            };
                            p.OnReject += (error)=>{
                                lock(promise) if(promise.State == PromiseState.PENDING) promise.Reject(error);
                            };
                            break;
                    }
                }
            }
        
            // Covers inputs that were all resolved already; if the last pending one resolves at
            // the same moment, the private resolve ignores the second call.
            if(cresolved == results.Length ) promise.resolve(results);
            
            return promise;
        }
        
        /// <summary>
        /// Settles like the first input to settle; an input found already settled, in array order,
        /// decides at once, and an empty input leaves the promise pending.
        /// </summary>
        public static Promise<T> Race(IEnumerable<Promise<T>> promises)
        {
            Promise<T>[] pp = promises.ToArray();
            Promise<T> promise = new Promise<T>();
            lock(promise)
            {
                for(int i=0;i<pp.Length;i++)
                {
                    Promise<T> p = pp[i];
                    lock(p)
                    {
                        switch(p.State)
                        {
                            case PromiseState.REJECTED:
                                return promise.Reject(p.Reason);
                            case PromiseState.RESOLVED:
                                return promise.Resolve(p.Value);
                            case PromiseState.PENDING:
                                // The private resolve and reject are used so inputs settling after
                                // the winner are ignored instead of throwing.
                                p.OnResolve += (value) => promise.resolve(value);
                                p.OnReject += (error) => promise.reject(error);
                                break;
                        }
                    }
                }
            }
            return promise;
        }
        
        /// <summary>
        /// Lets a plain value stand where a promise is expected; the promise is already resolved,
        /// so Then callbacks on it run at once.
        /// </summary>
        public static implicit operator Promise<T>(T value)
        {
            return new Promise<T>().Resolve(value);
        }
        
        /// <summary>
        /// Promise produced by Then: it takes the parent's outcome through Settled and, on
        /// resolution, runs the evaluator with its own Resolve and Reject.
        /// </summary>
        private class ChainedPromise<O> : Promise<O>
        {
            public ChainedPromise(Promise<T> parent, PromiseEvaluator<T,O> evalOnResolve, PromiseRejected onReject) : base(onReject)
            {
                parent.Settled((value) => {
                    try{
                        evalOnResolve(value,(obj) => Resolve(obj),(error) => Reject(error));
                    }catch(Exception e){
                        // An exception from the evaluator rejects the chained promise unless it
                        // has already settled.
                        reject(e);
                    }
                }, (error) => Reject(error));
            }
        }
    }

    /// <summary>
    /// Non-generic form whose value is typed object.
    /// </summary>
    public class Promise : Promise<object>
    {
        public Promise( PromiseEvaluator<object> evaluator ) : base(evaluator)
        {
        }
    }
}
