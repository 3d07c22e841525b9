using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CefSharpShared
{
    /// <summary>
    /// A CSS selector and the index of one of its matches within one frame.
    /// Its text is a JavaScript object literal that the page scripts read.
    /// </summary>
    public sealed class IndexedSelector
    {
        public readonly string Css;
        public readonly int Index;

        public IndexedSelector(string css, int index)
        {
            this.Css = css;
            this.Index = index;
        }

        public override bool Equals(object obj)
        {
            return obj is IndexedSelector other && this.Css == other.Css && this.Index == other.Index;
        }

        public override int GetHashCode()
        {
            // The usual 17/23 multiply-and-add hash. unchecked lets it wrap instead of throwing in
            // checked builds, and a null Css hashes as 0, matching Equals.
            return unchecked(((17 * 23) + (this.Css?.GetHashCode() ?? 0)) * 23) + this.Index;
        }

        public override string ToString()
        {
            // Emits a JavaScript object literal that is spliced straight into page scripts. For
            // example, css "a.b" with index 3 gives {css: "a.b", index: 3}.
            return $"{{css: {HttpUtility.JavaScriptStringEncode(this.Css, true)}, index: {this.Index}}}";
        }
    }

    /// <summary>
    /// The elements that match a CSS selector in the frame reached by a frame path ("" for the main frame).
    /// </summary>
    public sealed class ElementsSelector
    {
        public readonly string FramePath;
        public readonly string Css;

        public ElementsSelector(string framePath, string css)
        {
            // Null is stored as "", which means the main frame, so hashing and ToString never meet
            // a null path.
            this.FramePath = framePath ?? "";
            this.Css = css;
        }

        public override bool Equals(object obj)
        {
            return obj is ElementsSelector other && this.FramePath == other.FramePath && this.Css == other.Css;
        }

        public override int GetHashCode()
        {
            return unchecked(((17 * 23) + this.FramePath.GetHashCode()) * 23) + (this.Css?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // Main-frame selectors print as bare CSS; others print as "path >> css".
            return this.FramePath == "" ? this.Css : this.FramePath + " >> " + this.Css;
        }
    }

    public sealed class ElementSelector
    {
        public readonly ElementsSelector Elements;
        public readonly int Index;

        public ElementSelector(ElementsSelector elements, int index)
        {
            this.Elements = elements;
            this.Index = index;
        }

        public override bool Equals(object obj)
        {
            return obj is ElementSelector other && Equals(this.Elements, other.Elements) && this.Index == other.Index;
        }

        public override int GetHashCode()
        {
            return unchecked(((17 * 23) + (this.Elements?.GetHashCode() ?? 0)) * 23) + this.Index;
        }

        public override string ToString()
        {
            return $"{this.Elements}[{this.Index}]";
        }
    }

    public sealed class ElementInfo
    {
        public readonly long Frame;
        public readonly IndexedSelector Indexed;

        public ElementInfo(long frame, IndexedSelector indexed)
        {
            this.Frame = frame;
            this.Indexed = indexed;
        }
    }

    public sealed class ElementsInfo
    {
        public readonly long Frame;
        public readonly IReadOnlyList<IndexedSelector> Indexed;

        public ElementsInfo(long frame, IEnumerable<IndexedSelector> indexed)
        {
            this.Frame = frame;
            // Copied into a list, so a lazy query is evaluated once and later changes to the
            // source do not reach this snapshot.
            this.Indexed = indexed.ToList();
        }
    }
}
