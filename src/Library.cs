/*
 * Gives each function module a new Guid when it is built and registers it in a static table under
 * a lock, so a ModuleBinding that keeps only the id can find the module again later. Nothing here
 * removes entries. Save runs the OnSave hook, and SetProperty ORs flags into the module's
 * properties.
 */
using System;
using System.Collections.Generic;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.ServiceInterface
{
    public interface CodeModule { }
    public interface DataModule { }
    public interface PrivateProfile { }

    [Flags]
    public enum ModuleProperties
    {
        UpdateProtected = 1
    }
}

namespace Agilent.B1500.Library
{
    public sealed class FunctionModuleAttribute : Attribute
    {
        /// <summary>
        /// The three types are accepted but not stored.
        /// </summary>
        public FunctionModuleAttribute(Type codeModule, Type dataModule, Type privateProfile)
        {
        }

        public bool ModificationControl { get; set; }
    }

    /// <summary>
    /// Every module is kept in one table by its id, so a binding can find it again.
    /// </summary>
    public abstract class FunctionModule
    {
        protected FunctionModule()
        {
            m_moduleId = Guid.NewGuid();
            lock (s_modules)
            {
                s_modules.Add(m_moduleId, this);
            }
        }

        public Guid ModuleId => m_moduleId;

        public ModuleProperties Properties => m_properties;

        public void Save()
        {
            OnSave();
        }

        protected void SetProperty(ModuleProperties property)
        {
            // Flags can only be added here, not cleared.
            m_properties |= property;
        }

        protected virtual void OnSave()
        {
        }

        internal static FunctionModule Find(Guid moduleId)
        {
            lock (s_modules)
            {
                // An id not in the table leaves module null, so Find and
                // ModuleBinding.FunctionModule give null rather than throw.
                s_modules.TryGetValue(moduleId, out FunctionModule module);
                return module;
            }
        }

        private static readonly Dictionary<Guid, FunctionModule> s_modules = new Dictionary<Guid, FunctionModule>();
        private readonly Guid m_moduleId;
        private ModuleProperties m_properties;
    }

    public class ModuleBinding
    {
        /// <summary>
        /// The parameterless constructor and settable ModuleId let a serializer rebuild a binding;
        /// the module is looked up each time FunctionModule is read.
        /// </summary>
        public ModuleBinding() { }
        public ModuleBinding(FunctionModule target) : this(target.ModuleId) { }
        public ModuleBinding(Guid moduleId) { ModuleId = moduleId; }

        public Guid ModuleId { get; set; }

        public FunctionModule FunctionModule => FunctionModule.Find(ModuleId);
    }
}
