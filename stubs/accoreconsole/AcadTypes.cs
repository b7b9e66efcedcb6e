/*
 * Stand-in for AutoCAD (not AutoCAD itself): the Autodesk.AutoCAD application, editor, runtime,
 * colour and geometry types that layer_change.dll calls, with only the members it uses.
 */
using System.IO;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) => GlobalName = globalName;

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        KeyNotFound,
        NullObjectId,
        WasErased,
        DuplicateRecordName,
        InvalidSymbolTableName,
        BadColorIndex,
        FileNotFound,
        FileAccessErr,
        FileSharingViolation,
        PermanentlyFailedReadError,
        UndefinedLineType,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) => ErrorStatus = status;

        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci = 195,
    }

    public sealed class Color
    {
        private Color(short index) => ColorIndex = index;

        public short ColorIndex { get; }

        /// <summary>
        /// The method argument is ignored in this stub and only the index is kept, unlike AutoCAD's
        /// Color, which records the colour method.
        /// </summary>
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (index < 0 || index > 256)
                throw new Runtime.Exception(Runtime.ErrorStatus.BadColorIndex);
            return new Color(index);
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly record struct Point2d(double X, double Y);

    public readonly record struct Point3d(double X, double Y, double Z);
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
    }

    public sealed class PromptStringOptions
    {
        public PromptStringOptions(string message) => Message = message;

        public string Message { get; }

        public bool AllowSpaces { get; set; }
    }

    public sealed class PromptResult
    {
        internal PromptResult(PromptStatus status, string text)
        {
            Status = status;
            StringResult = text;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    /// <summary>プロンプトとメッセージをコンソールへ書き、答えをスクリプトの次の行から取る。</summary>
    public sealed class Editor
    {
        private readonly TextWriter _out;
        private readonly Func<string> _nextLine;

        internal Editor(TextWriter output, Func<string> nextLine)
        {
            _out = output;
            _nextLine = nextLine;
        }

        public void WriteMessage(string message) => _out.Write(message);

        /// <summary>
        /// AllowSpaces is ignored here: the whole next script line is the answer, spaces included,
        /// unlike AutoCAD, which ends the input at a space when AllowSpaces is false.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            _out.Write(options.Message);
            var line = _nextLine();
            _out.WriteLine(line);
            return line == null
                ? new PromptResult(PromptStatus.Cancel, string.Empty)
                : new PromptResult(PromptStatus.OK, line);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        internal Document(EditorInput.Editor editor) => Editor = editor;

        public EditorInput.Editor Editor { get; }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}
