namespace Cymerio
{
    internal abstract class MenuPage
    {
        public MenuTab Tab;
        /// <summary>
        /// Child sets this and copies Tab at that moment, so the parent's Tab must already be set.
        /// </summary>
        public MenuPage Parent;

        public abstract string[] Path { get; }
        public abstract void Build(PageUI ui);
        /// <summary>
        /// Pages stay searchable unless they override this.
        /// </summary>
        public virtual bool InSearch { get { return true; } }

        // a page about something that keeps happening can say so here.
        // Null while there is nothing to say.
        public virtual string Live() { return null; }

        // A page can keep something beside its rows, fixed while the rows scroll.
        public virtual bool HasSide { get { return false; } }
        public virtual void BuildSide(PageUI ui) { }
        public virtual void BuildOver(PageUI ui) { }

        // Hang a page underneath this one (looked-up sub-pages).
        protected T Child<T>(T page) where T : MenuPage
        { page.Parent = this; page.Tab = Tab; return page; }
    }
}
