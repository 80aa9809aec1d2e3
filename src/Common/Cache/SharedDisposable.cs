/*
 * Owns one disposable resource behind a reference count guarded by a private lock. The constructor
 * counts as the first reference. AddReference adds one and returns a Reference handle. Each
 * Dispose or Release call subtracts one, and at zero the resource is disposed and cleared.
 */
using System;

namespace Rendario.Common.Cache
{
    public class SharedDisposable<TResource> : IDisposable
        where TResource : class, IDisposable
    {
        public SharedDisposable(TResource resource)
            : this(resource, Guid.NewGuid())
        {
        }

        public SharedDisposable(TResource resource, object id)
        {
            lock (referenceLock)
            {
                Id = id;
                this.resource = resource;
                ++count;
            }
        }

        public object Id { get; private set; }

        public TResource Resource { get { return resource; } }

        /// <summary>
        /// The count is raised under the same lock as Dispose, so a handle created concurrently
        /// with a release is counted.
        /// </summary>
        public Reference<TResource> AddReference()
        {
            Reference<TResource> result;
            lock (referenceLock)
            {
                ++count;
                result = new Reference<TResource>(this);
            }
            return result;
        }

        public long GetNumReferences()
        {
            long numReferences;
            lock (referenceLock)
            {
                numReferences = count;
            }
            return numReferences;
        }

        internal void Release()
        {
            // Release is the path Reference uses. It is the same as one Dispose call.
            Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose is not guarded against repeat calls. Each call removes one reference, so a
        /// holder must call it exactly once for each reference it owns.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        ~SharedDisposable()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (referenceLock)
            {
                // A finalizer passes false, so finalization never changes the count or disposes
                // the resource.
                if (disposing)
                {
                    --count;

                    if (count == 0)
                    {
                        if (resource != null)
                        {
                            resource.Dispose();
                            resource = null;
                        }

                        // The finalizer stays registered until the count reaches zero. After the
                        // resource has been disposed it is no longer needed.
                        GC.SuppressFinalize(this);
                    }
                }
            }
        }

        private readonly object referenceLock = new object();

        private TResource resource;
        private long count;
    }
}
