using System.Dynamic;
using Newtonsoft.Json;

namespace App
{
    /// <summary>
    /// WebView の DOM を dynamic で操作する。dom["#id"] / dom[".cls"] は document.querySelector、それ以外は JS 式。
    /// メンバーへの代入・呼び出しはそれぞれ JavaScript の 1 文になり invoker で実行される (値は JSON)。
    /// </summary>
    public class DynamicDOM : IDisposable
    {
        private readonly Func<string, Task<object>> _Invoker;
        private readonly List<Task> _Pending = new();

        public DynamicDOM(Func<string, Task<object>> invoker) => _Invoker = invoker;

        /// <summary>
        /// Only selectors starting with "#" or "." become document.querySelector calls, with the
        /// selector JSON-quoted into a JS string literal. Any other key, e.g. dom["window"], is
        /// used unchanged as a JS expression.
        /// </summary>
        public dynamic this[string selector] => new _Element(this,
            selector.StartsWith("#") || selector.StartsWith(".") ? $"document.querySelector({JsonConvert.SerializeObject(selector)})" : selector);

        private void _Run(string js)
        {
            // The invoker's task is stored, not awaited, so every member set or call is
            // fire-and-forget until Dispose waits on the list.
            lock (_Pending) _Pending.Add(_Invoker(js));
        }

        /// <summary>発行済みのスクリプトの終了を待つ</summary>
        public void Dispose()
        {
            // Waits at most 10 seconds in total. Scripts still running after that are left
            // running.
            lock (_Pending) Task.WaitAll(_Pending.ToArray(), 10_000);
        }

        private class _Element : DynamicObject
        {
            private readonly DynamicDOM _Dom;
            private readonly string _Target;
            public _Element(DynamicDOM dom, string target) { _Dom = dom; _Target = target; }

            public override bool TrySetMember(SetMemberBinder binder, object? value)
            {
                // binder.Name is inserted verbatim as the JS property name. Only the assigned
                // value is JSON-encoded.
                _Dom._Run($"{_Target}.{binder.Name} = {JsonConvert.SerializeObject(value)};");
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
            {
                _Dom._Run($"{_Target}.{binder.Name}({string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a)))});");
                // The JS return value is never read, so a dynamic call always yields null.
                result = null;
                return true;
            }
        }
    }

    /// <summary>JavaScript をそのまま invoker で実行する</summary>
    public class DynamicJSProxy
    {
        private readonly string _Js;
        private readonly Func<string, Task<object>> _Invoker;
        public DynamicJSProxy(string js, Func<string, Task<object>> invoker) { _Js = js; _Invoker = invoker; }
        public Task<object> InvokeJavaScriptAsync() => _Invoker(_Js);
    }
}
