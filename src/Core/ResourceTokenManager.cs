/*
 * Process-wide registry of exclusive-use tokens for named resources such as files. A single
 * instance is created lazily. AcquireToken is a non-blocking try: it hands back a token or null if
 * the resource is already held. ReleaseToken frees the resource again. Both operations take the
 * write lock, so check-and-insert and check-and-remove are each atomic against other threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Seagull.Framework;
using Seagull.Framework.Threading;

namespace Seagull.Integrations.Core
{
    /// <summary>
    /// 表示资源令牌管理器。
    /// </summary>
    internal class ResourceTokenManager
    {
        /// <summary>
        /// 代表文件路径资源的常量。
        /// </summary>
        public const string FilePathResourceType = "FilePathResourceType: {C4AB9432-299F-4235-BB1B-EF5C0C6D6460}";

        /// <summary>
        /// 表示未指定的资源类型的常量。
        /// </summary>
        public const string UnspecifiedResourceType = "Unspecified: {8CE8912C-6517-4FF4-AD60-39FD0FC99DEB}";

        /// <summary>
        /// 资源令牌字典。
        /// </summary>
        private Dictionary<string, string> _resourceTokenDictionary = new Dictionary<string, string>();

        /// <summary>
        /// 字典的读写锁。
        /// </summary>
        private ReaderWriterLockSlim _readWriterLock = new ReaderWriterLockSlim();

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        private ResourceTokenManager()
        {

        }

        /// <summary>
        /// 获取唯一的事例。
        /// </summary>
        public static ResourceTokenManager Instance {
            get
            {
                return _resourceTokenManager.Value;
            }
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance once, even when
        /// several threads touch Instance at the same moment.
        /// </summary>
        private static Lazy<ResourceTokenManager> _resourceTokenManager = new Lazy<ResourceTokenManager>(() => new ResourceTokenManager());

        /// <summary>
        /// 获取资源令牌。
        /// </summary>
        /// <param name="resourceName">资源名称。</param>
        /// <param name="resourceTypeName">资源类型的名称。</param>
        /// <returns></returns>
        /// <remarks>
        /// 资源令牌一般用于表示对系统资源独占使用。例如：文件系统中的文件。
        /// </remarks>
        public object AcquireToken(string resourceName, string resourceTypeName)
        {
            using (_readWriterLock.ObtainWriteLock())
            {
                // The key is the resource name followed by the type name in parentheses. The
                // dictionary compares keys ordinally, so names differing only in case are separate
                // tokens.
                string resourceTokenName = GetResourceFullName(resourceName, resourceTypeName);
                // A held resource returns null immediately; the caller must handle the null, since
                // nothing here waits for a release.
                if (_resourceTokenDictionary.ContainsKey(resourceTokenName)) return null;
                _resourceTokenDictionary[resourceTokenName] = resourceTokenName;
                // The returned token is the same string instance stored as the dictionary value,
                // which ReleaseToken relies on.
                return resourceTokenName;
            }
        }

        /// <summary>
        /// 释放资源令牌。
        /// </summary>
        /// <param name="tokenObject">令牌。</param>
        public void ReleaseToken(object tokenObject)
        {
            string resourceTokenName = tokenObject as string;
            // A null token, such as a failed acquire, or any non-string object is ignored.
            if (resourceTokenName == null) return;

            using (_readWriterLock.ObtainWriteLock())
            {
                // Only the very string instance handed out by AcquireToken removes the entry; an
                // equal string built separately does not.
                if (_resourceTokenDictionary.ContainsKey(resourceTokenName) &&
                    object.ReferenceEquals(_resourceTokenDictionary[resourceTokenName], resourceTokenName))
                {
                    _resourceTokenDictionary.Remove(resourceTokenName);
                }
            }
        }

        private string GetResourceFullName(string resourceName, string resourceTypeName)
        {
            // A null type falls back to UnspecifiedResourceType, so all untyped acquisitions of
            // one name share a single token.
            if (resourceTypeName == null) resourceTypeName = UnspecifiedResourceType;
            return string.Format("{0} ({1})", resourceName, resourceTypeName);
        }
    }
}
