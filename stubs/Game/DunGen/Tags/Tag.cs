// Stands in for DunGen's Tag: a tag a dungeon tile can carry. Two tags are the same tag when their
// IDs match, so a tag set on a tile and one set on the enemy compare equal without sharing an object.
using System;

namespace DunGen.Tags
{
    public class Tag : IEquatable<Tag>
    {
        public Tag(int id, string name)
        {
            ID = id;
            Name = name;
        }

        // Read-only so a tag shared between cloned components cannot be changed under either of them.
        public int ID { get; }

        public string Name { get; }

        public bool Equals(Tag other)
        {
            return !ReferenceEquals(other, null) && other.ID == ID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Tag);
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public static bool operator ==(Tag a, Tag b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }
            return a.Equals(b);
        }

        public static bool operator !=(Tag a, Tag b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return $"{Name} ({ID})";
        }
    }
}
