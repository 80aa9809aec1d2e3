/*
 * Handles that share one reference-counted SharedDisposable owner. Each handle is created by the
 * owner's AddReference, which raises the owner's count. Disposing a handle calls Release on the
 * owner, which lowers the count and disposes the resource once the count reaches zero.
 */
using System;

namespace Rendario.Common.Cache
{
    public class Reference<TResource> : IDisposable
        where TResource : class, IDisposable
    {
        internal Reference(SharedDisposable<TResource> owner)
        {
            this.owner = owner;
        }

        public static Reference<TResource> CreateSingleReference(TResource resource)
        {
            return Reference<TResource>.CreateSingleReference(resource, Guid.NewGuid());
        }

        /// <summary>
        /// The owner starts at count 1 and AddReference raises it to 2. The using block's Dispose
        /// lowers it back to 1, so the returned handle is the only holder and disposing it disposes
        /// the resource.
        /// </summary>
        public static Reference<TResource> CreateSingleReference(TResource resource, object id)
        {
            using (SharedDisposable<TResource> owner = new SharedDisposable<TResource>(resource, id))
            {
                return owner.AddReference();
            }
        }

        public TResource Resource
        {
            get
            {
                if (!disposed)
                {
                    return owner.Resource;
                }
                else
                {
                    // Once this handle is disposed it no longer gives access to the resource, even
                    // if other handles still hold it.
                    throw new ObjectDisposedException("Reference");
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                // Only an explicit Dispose releases the owner. A handle that is finalized without
                // being disposed never lowers the owner's count.
                if (disposing == true && owner != null)
                {
                    owner.Release();
                    owner = null;
                }

                disposed = true;
            }
        }


        ~Reference()
        {
            Dispose(false);    // dont rely on owner having not been collected yet
        }

        #endregion

        private bool disposed = false;
        private SharedDisposable<TResource> owner;
    }
}
