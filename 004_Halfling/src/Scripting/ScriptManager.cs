using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.PortableHashing;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Halfling.Scripting
{
    /// <summary>
    /// Runs the application's Python (IronPython): compiles scripts from text and gives out scopes
    /// to run them in. As a portable hasher it hashes compiled scripts by their source text.
    /// </summary>
    public class ScriptManager : IPortableHasher
    {
        private readonly Lazy<ScriptEngine> _engine = new Lazy<ScriptEngine>(() => Python.CreateEngine());
        private readonly ConcurrentBag<ScriptScope> _tempScopes = new ConcurrentBag<ScriptScope>();
        private readonly ConditionalWeakTable<CompiledCode, string> _sources = new ConditionalWeakTable<CompiledCode, string>();

        /// <summary>
        /// The Python engine, created on first use.
        /// </summary>
        public ScriptEngine Engine => _engine.Value;

        /// <summary>
        /// Compiles <paramref name="source"/>; an Expression evaluates to its value when executed.
        /// </summary>
        /// <exception cref="SyntaxErrorException">The source is not valid Python.</exception>
        public CompiledCode CreateScriptFromString(string source, SourceCodeKind kind = SourceCodeKind.AutoDetect)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var code = Engine.CreateScriptSourceFromString(source, kind).Compile();
            _sources.AddOrUpdate(code, source);
            return code;
        }

        /// <summary>
        /// The text a script was compiled from by <see cref="CreateScriptFromString"/>; null for
        /// code compiled elsewhere.
        /// </summary>
        public string? GetSource(CompiledCode code)
        {
            if (code == null) throw new ArgumentNullException(nameof(code));

            return _sources.TryGetValue(code, out var source) ? source : null;
        }

        /// <summary>
        /// A new, empty scope for running <paramref name="code"/> (for any script when null).
        /// </summary>
        public ScriptScope CreateScope(CompiledCode? code = null)
        {
            return (code?.Engine ?? Engine).CreateScope();
        }

        /// <summary>
        /// An empty scope for one run of <paramref name="code"/>; disposing the returned releaser
        /// clears the scope and keeps it for reuse.
        /// </summary>
        public ScriptScopeReleaser CreateTempScope(CompiledCode? code, out ScriptScope scope)
        {
            var engine = code?.Engine ?? Engine;
            if (!_tempScopes.TryTake(out scope!) || scope.Engine != engine)
                scope = engine.CreateScope();
            return new ScriptScopeReleaser(this, scope);
        }

        bool IPortableHasher.CanPortableHash(PortableHasher h, Type type)
        {
            return typeof(CompiledCode).IsAssignableFrom(type);
        }

        /// <exception cref="PortableHashException">The script was not compiled by this manager.</exception>
        int IPortableHasher.GetPortableHash(PortableHasher h, object obj, Type type)
        {
            var source = GetSource((CompiledCode)obj)
                         ?? throw new PortableHashException("Only scripts compiled by the ScriptManager can be hashed.");
            return h.GetPortableHash(source);
        }

        private void Release(ScriptScope scope)
        {
            foreach (var name in scope.GetVariableNames().ToArray())
                scope.RemoveVariable(name);
            _tempScopes.Add(scope);
        }

        /// <summary>
        /// Returns a temporary scope to its <see cref="ScriptManager"/> when disposed.
        /// </summary>
        public readonly struct ScriptScopeReleaser : IDisposable
        {
            private readonly ScriptManager _manager;
            private readonly ScriptScope _scope;

            internal ScriptScopeReleaser(ScriptManager manager, ScriptScope scope)
            {
                _manager = manager;
                _scope = scope;
            }

            public void Dispose()
            {
                _manager?.Release(_scope);
            }
        }
    }
}
