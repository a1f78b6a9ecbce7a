/*
 * Identifies a download bucket by id, version and type. The EquatableTuple base compares the tuple
 * GetTuple returns, and GetKey builds a key from a Bucket's same three values.
 */
using System;
using VelreTro.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;

namespace VelreTro.Downloads
{
    public class BucketKey : EquatableTuple
    {
        public BucketKey(Guid id, string version, BucketTypes type)
        {
            Id = id;
            Version = version;
            Type = type;
        }

        public Guid Id { get; }
        public string Version { get; }
        public BucketTypes Type { get; }

        public override object GetTuple()
        {
            return (Id, Version, Type);
        }

        /// <summary>
        /// Version 1.0 prints as "{Id}, v1.0 ({Type})".
        /// </summary>
        public override string ToString() => $"{Id}, v{Version} ({Type})";
    }

    public static class FilesBucketExtensions
    {
        public static BucketKey GetKey(this Bucket b) => new BucketKey(b.Id, b.Version, b.Type);
    }
}
