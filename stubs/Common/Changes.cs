// Stand-in for the host program's platform API: the unit of work.
using System.Collections.Generic;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    /// <summary>Entities put here are written, with their child rows, by <see cref="Save"/>.</summary>
    public class Changes
    {
        readonly List<EntityBase> _proposed = new List<EntityBase>();

        public IEnumerable<EntityBase> Proposed => _proposed;

        public void Put(EntityBase entity)
        {
            if (!_proposed.Contains(entity)) _proposed.Add(entity);
        }

        public void Remove(EntityBase entity) => _proposed.Remove(entity);

        public long CreateISN(string sequence) => Store.Current.NextIsn();

        public void Save()
        {
            foreach (EntityBase entity in _proposed.ToArray()) Store.Current.Write(entity);
        }
    }
}
