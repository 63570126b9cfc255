' Stands in for the Excel primary interop assembly: the types, members and enum values the add-in uses,
' declared as COM interfaces so C# callers get indexed properties (ws.Range[a, b], rng.get_Address(...)).
Imports System.Collections
Imports System.Runtime.InteropServices

Namespace Microsoft.Office.Interop.Excel

    Public Delegate Sub AppEvents_SheetChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetSelectionChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetCalculateEventHandler(Sh As Object)
    Public Delegate Sub AppEvents_AfterCalculateEventHandler()
    Public Delegate Sub AppEvents_SheetActivateEventHandler(Sh As Object)
    Public Delegate Sub AppEvents_SheetDeactivateEventHandler(Sh As Object)
    Public Delegate Sub AppEvents_WorkbookActivateEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WorkbookDeactivateEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WindowDeactivateEventHandler(Wb As Workbook, Wn As Window)
    Public Delegate Sub AppEvents_WorkbookAfterSaveEventHandler(Wb As Workbook, Success As Boolean)
    Public Delegate Sub AppEvents_NewWorkbookEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WorkbookBeforeCloseEventHandler(Wb As Workbook, ByRef Cancel As Boolean)

    ''' <summary>
    ''' Unlike the interop assembly's AppEvents_Event, which carries a ComEventInterface attribute
    ''' tying it to Excel's application event source, this stub declares a plain .NET interface, so
    ''' nothing here links these events to a running Excel.
    ''' </summary>
    Public Interface AppEvents_Event
        Event SheetChange As AppEvents_SheetChangeEventHandler
        Event SheetSelectionChange As AppEvents_SheetSelectionChangeEventHandler
        Event SheetCalculate As AppEvents_SheetCalculateEventHandler
        Event AfterCalculate As AppEvents_AfterCalculateEventHandler
        Event SheetActivate As AppEvents_SheetActivateEventHandler
        Event SheetDeactivate As AppEvents_SheetDeactivateEventHandler
        Event WorkbookActivate As AppEvents_WorkbookActivateEventHandler
        Event WorkbookDeactivate As AppEvents_WorkbookDeactivateEventHandler
        Event WindowDeactivate As AppEvents_WindowDeactivateEventHandler
        Event WorkbookAfterSave As AppEvents_WorkbookAfterSaveEventHandler
        Event NewWorkbook As AppEvents_NewWorkbookEventHandler
        Event WorkbookBeforeClose As AppEvents_WorkbookBeforeCloseEventHandler
    End Interface

    ''' <summary>
    ''' These interface IDs are not the ones Excel registers for its objects, unlike the interop
    ''' assembly, whose interfaces use Excel's own IDs. A real Excel COM object cast to any
    ''' interface in this stub would therefore fail the cast, because Excel does not answer to these
    ''' IDs.
    ''' </summary>
    <ComImport, Guid("0f894f6f-ab28-5d37-af50-5ccf32ba412b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface _Application
        ReadOnly Property Application As Application
        ReadOnly Property ActiveWorkbook As Workbook
        ReadOnly Property ActiveSheet As Object
        ReadOnly Property ActiveWindow As Window
        ReadOnly Property ActiveCell As Range
        ReadOnly Property Selection As Object
        ReadOnly Property Workbooks As Workbooks
        ReadOnly Property Windows As Windows
        ReadOnly Property Ready As Boolean
        Property Calculation As XlCalculation
        ReadOnly Property CalculationState As XlCalculationState
        Property EnableEvents As Boolean
        Property PrintCommunication As Boolean
        ReadOnly Property WorksheetFunction As WorksheetFunction
        Property StatusBar As Object
        Property Visible As Boolean
        Property Iteration As Boolean
        Property CutCopyMode As XlCutCopyMode
        Property ScreenUpdating As Boolean
        Property DisplayAlerts As Boolean
        ReadOnly Property ProtectedViewWindows As ProtectedViewWindows
        ReadOnly Property ActiveProtectedViewWindow As ProtectedViewWindow
        ReadOnly Property Dialogs As Dialogs
        ReadOnly Property Version As String
        ReadOnly Property Build As Integer
        ReadOnly Property OperatingSystem As String
        Property Interactive As Boolean
        Property UserControl As Boolean
        ReadOnly Property Hwnd As Integer
        ReadOnly Property International(Optional Index As Object = Nothing) As Object
        Property DecimalSeparator As String
        Property ThousandsSeparator As String
        Property UseSystemSeparators As Boolean
        Sub OnKey(Key As String, Optional Procedure As Object = Nothing)
        Function Run(Optional Macro As Object = Nothing, Optional Arg1 As Object = Nothing, Optional Arg2 As Object = Nothing, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Object
        Function Union(Arg1 As Range, Arg2 As Range, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Range
        Function Intersect(Arg1 As Range, Arg2 As Range, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Range
        Function Evaluate(Name As Object) As Object
        Sub OnUndo(Text As String, Procedure As String)
        Sub OnRepeat(Text As String, Procedure As String)
        Function InputBox(Prompt As String, Optional Title As Object = Nothing, Optional [Default] As Object = Nothing, Optional Left As Object = Nothing, Optional Top As Object = Nothing, Optional HelpFile As Object = Nothing, Optional HelpContextID As Object = Nothing, Optional [Type] As Object = Nothing) As Object
        Function ConvertFormula(Formula As Object, FromReferenceStyle As XlReferenceStyle, Optional ToReferenceStyle As Object = Nothing, Optional ToAbsolute As Object = Nothing, Optional RelativeTo As Object = Nothing) As Object
        Sub Calculate()
        Sub Quit()
    End Interface

    ''' <summary>
    ''' The interop assembly marks Application with a CoClass attribute, so it can be created with
    ''' New. This stub leaves that attribute out, so New Application does not compile against it.
    ''' The same holds for Workbook and Worksheet below, which also lack the CoClass attribute their
    ''' real counterparts carry.
    ''' </summary>
    <ComImport, Guid("d2efb5f7-9262-515a-96aa-ce6365e09b23"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Application
        Inherits _Application, AppEvents_Event
    End Interface

    <ComImport, Guid("8f73ffae-8805-5596-b251-f83c974575b1"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Workbooks
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As Workbook
        Function Add(Optional Template As Object = Nothing) As Workbook
        Function Open(Filename As String, Optional UpdateLinks As Object = Nothing, Optional [ReadOnly] As Object = Nothing, Optional Format As Object = Nothing, Optional Password As Object = Nothing, Optional WriteResPassword As Object = Nothing, Optional IgnoreReadOnlyRecommended As Object = Nothing, Optional Origin As Object = Nothing, Optional Delimiter As Object = Nothing, Optional Editable As Object = Nothing, Optional Notify As Object = Nothing, Optional Converter As Object = Nothing, Optional AddToMru As Object = Nothing, Optional Local As Object = Nothing, Optional CorruptLoad As Object = Nothing) As Workbook
    End Interface

    <ComImport, Guid("04453454-39a8-5e0e-9475-c86d52877a81"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface _Workbook
        ReadOnly Property Application As Application
        ReadOnly Property Name As String
        ReadOnly Property FullName As String
        ReadOnly Property Path As String
        ReadOnly Property Worksheets As Sheets
        ReadOnly Property Sheets As Sheets
        ReadOnly Property Names As Names
        ReadOnly Property Windows As Windows
        ReadOnly Property Styles As Styles
        ReadOnly Property Connections As Connections
        ReadOnly Property ActiveSheet As Object
        Property Saved As Boolean
        Property IsAddin As Boolean
        ReadOnly Property HasVBProject As Boolean
        ReadOnly Property ProtectStructure As Boolean
        ReadOnly Property [ReadOnly] As Boolean
        ReadOnly Property Date1904 As Boolean
        Function LinkSources(Optional [Type] As Object = Nothing) As Object
        Sub BreakLink(Name As String, [Type] As XlLinkType)
        Sub Activate()
        Sub Close(Optional SaveChanges As Object = Nothing, Optional Filename As Object = Nothing, Optional RouteWorkbook As Object = Nothing)
        Sub Save()
        Function PivotCaches() As PivotCaches
        Function NewWindow() As Window
    End Interface

    <ComImport, Guid("9bf4e30d-6046-52d6-8957-1e767b2a53e1"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Workbook
        Inherits _Workbook
    End Interface

    <ComImport, Guid("96af1825-5e42-5d6b-85b9-b031bfd03a44"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Sheets
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As Object
        ReadOnly Property Item(Index As Object) As Object
        Function Add(Optional Before As Object = Nothing, Optional After As Object = Nothing, Optional Count As Object = Nothing, Optional [Type] As Object = Nothing) As Object
        Sub Delete()
        Sub Copy(Optional Before As Object = Nothing, Optional After As Object = Nothing)
        Sub [Select](Optional Replace As Object = Nothing)
    End Interface

    <ComImport, Guid("34c14a5b-2456-5fe1-af1a-d2abdbe9d88a"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface _Worksheet
        ReadOnly Property Application As Application
        ReadOnly Property Parent As Object
        Property Name As String
        ReadOnly Property Index As Integer
        ReadOnly Property CodeName As String
        ReadOnly Property [Type] As XlSheetType
        Property Visible As XlSheetVisibility
        ReadOnly Property Cells As Range
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
        ReadOnly Property UsedRange As Range
        ReadOnly Property Names As Names
        ReadOnly Property ListObjects As ListObjects
        ReadOnly Property Comments As Comments
        ReadOnly Property Hyperlinks As Hyperlinks
        ReadOnly Property Shapes As Shapes
        ReadOnly Property PageSetup As PageSetup
        ReadOnly Property Outline As Outline
        ReadOnly Property AutoFilter As AutoFilter
        Property AutoFilterMode As Boolean
        ReadOnly Property FilterMode As Boolean
        ReadOnly Property Protection As Protection
        ReadOnly Property ProtectContents As Boolean
        ReadOnly Property ProtectDrawingObjects As Boolean
        ReadOnly Property ProtectScenarios As Boolean
        ReadOnly Property ProtectionMode As Boolean
        Property EnableSelection As XlEnableSelection
        Property DisplayPageBreaks As Boolean
        Property DisplayRightToLeft As Boolean
        Property StandardWidth As Double
        ReadOnly Property StandardHeight As Double
        Sub Activate()
        Sub Calculate()
        Sub Delete()
        Sub [Select](Optional Replace As Object = Nothing)
        Sub Copy(Optional Before As Object = Nothing, Optional After As Object = Nothing)
        Sub Move(Optional Before As Object = Nothing, Optional After As Object = Nothing)
        Function Evaluate(Name As Object) As Object
        Function ChartObjects(Optional Index As Object = Nothing) As Object
        Sub Unprotect(Optional Password As Object = Nothing)
        Sub Protect(Optional Password As Object = Nothing, Optional DrawingObjects As Object = Nothing, Optional Contents As Object = Nothing, Optional Scenarios As Object = Nothing, Optional UserInterfaceOnly As Object = Nothing, Optional AllowFormattingCells As Object = Nothing, Optional AllowFormattingColumns As Object = Nothing, Optional AllowFormattingRows As Object = Nothing, Optional AllowInsertingColumns As Object = Nothing, Optional AllowInsertingRows As Object = Nothing, Optional AllowInsertingHyperlinks As Object = Nothing, Optional AllowDeletingColumns As Object = Nothing, Optional AllowDeletingRows As Object = Nothing, Optional AllowSorting As Object = Nothing, Optional AllowFiltering As Object = Nothing, Optional AllowUsingPivotTables As Object = Nothing)
    End Interface

    <ComImport, Guid("b129292c-1018-5ad0-ad21-64d907922d10"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Worksheet
        Inherits _Worksheet
    End Interface

    <ComImport, Guid("bebfb199-0ccb-56f7-bf25-72cbbd0da952"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Range
        Inherits IEnumerable
        ReadOnly Property Application As Application
        ReadOnly Property Worksheet As Worksheet
        Default ReadOnly Property _Default(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As Range
        ReadOnly Property Item(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As Range
        ReadOnly Property Count As Integer
        ReadOnly Property CountLarge As Object
        ReadOnly Property Row As Integer
        ReadOnly Property Column As Integer
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property Cells As Range
        ReadOnly Property Areas As Areas
        ReadOnly Property EntireRow As Range
        ReadOnly Property EntireColumn As Range
        ReadOnly Property MergeArea As Range
        ReadOnly Property CurrentRegion As Range
        ReadOnly Property CurrentArray As Range
        ReadOnly Property Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
        ReadOnly Property Resize(Optional RowSize As Object = Nothing, Optional ColumnSize As Object = Nothing) As Range
        ReadOnly Property Offset(Optional RowOffset As Object = Nothing, Optional ColumnOffset As Object = Nothing) As Range
        ReadOnly Property Address(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing, Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1, Optional External As Object = Nothing, Optional RelativeTo As Object = Nothing) As String
        ReadOnly Property Characters(Optional Start As Object = Nothing, Optional Length As Object = Nothing) As Characters
        Property Value(Optional RangeValueDataType As Object = Nothing) As Object
        Property Value2 As Object
        Property Formula As Object
        Property FormulaR1C1 As Object
        Property FormulaArray As Object
        ReadOnly Property HasFormula As Object
        ReadOnly Property HasArray As Object
        ReadOnly Property Text As Object
        ReadOnly Property PrefixCharacter As Object
        Property NumberFormat As Object
        Property NumberFormatLocal As Object
        ReadOnly Property Font As Font
        ReadOnly Property Interior As Interior
        ReadOnly Property Borders As Borders
        ReadOnly Property FormatConditions As FormatConditions
        Property Style As Object
        Property HorizontalAlignment As Object
        Property VerticalAlignment As Object
        Property WrapText As Object
        Property Orientation As Object
        Property IndentLevel As Object
        Property ShrinkToFit As Object
        Property AddIndent As Object
        Property ReadingOrder As Integer
        Property Locked As Object
        Property FormulaHidden As Object
        Property MergeCells As Object
        Property RowHeight As Object
        Property ColumnWidth As Object
        Property UseStandardHeight As Object
        Property UseStandardWidth As Object
        Property Hidden As Object
        Property OutlineLevel As Object
        ReadOnly Property Width As Object
        ReadOnly Property Height As Object
        ReadOnly Property Left As Object
        ReadOnly Property Top As Object
        ReadOnly Property Validation As Validation
        ReadOnly Property ListObject As ListObject
        ReadOnly Property Comment As Comment
        Function [Select]() As Object
        Function Activate() As Object
        Function Calculate() As Object
        Function ClearContents() As Object
        Function ClearComments() As Object
        Function Delete(Optional Shift As Object = Nothing) As Object
        Function Insert(Optional Shift As Object = Nothing, Optional CopyOrigin As Object = Nothing) As Object
        Function Copy(Optional Destination As Object = Nothing) As Object
        Function PasteSpecial(Optional Paste As XlPasteType = XlPasteType.xlPasteAll, Optional Operation As XlPasteSpecialOperation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, Optional SkipBlanks As Object = Nothing, Optional Transpose As Object = Nothing) As Object
        Sub Merge(Optional Across As Object = Nothing)
        Sub UnMerge()
        Function Table(Optional RowInput As Object = Nothing, Optional ColumnInput As Object = Nothing) As Object
        Function SpecialCells([Type] As XlCellType, Optional Value As Object = Nothing) As Range
    End Interface

    <ComImport, Guid("f99e74aa-54d5-57e4-a4bb-eef7073d7be8"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Areas
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Integer) As Range
        ReadOnly Property Item(Index As Integer) As Range
    End Interface

    <ComImport, Guid("e00e1932-6bf1-5ebe-b18d-c7005a965f0e"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Names
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Item(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name
        Function Add(Optional Name As Object = Nothing, Optional RefersTo As Object = Nothing, Optional Visible As Object = Nothing, Optional MacroType As Object = Nothing, Optional ShortcutKey As Object = Nothing, Optional Category As Object = Nothing, Optional NameLocal As Object = Nothing, Optional RefersToLocal As Object = Nothing, Optional CategoryLocal As Object = Nothing, Optional RefersToR1C1 As Object = Nothing, Optional RefersToR1C1Local As Object = Nothing) As Name
    End Interface

    <ComImport, Guid("f03260c1-9ec6-592c-909a-7c007d6d3355"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Name
        ReadOnly Property Parent As Object
        Property Name As String
        Property RefersTo As Object
        Property RefersToR1C1 As Object
        ReadOnly Property RefersToRange As Range
        Property Visible As Boolean
        Property Comment As String
        Sub Delete()
    End Interface

    <ComImport, Guid("0e0eb47c-c6da-523d-bc0b-009272a2e9bc"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Window
        ReadOnly Property Parent As Object
        ReadOnly Property Panes As Panes
        ReadOnly Property ActivePane As Pane
        ReadOnly Property ActiveSheet As Object
        ReadOnly Property SelectedSheets As Sheets
        ReadOnly Property Hwnd As Integer
        ReadOnly Property Visible As Boolean
        ReadOnly Property Caption As Object
        Property ScrollRow As Integer
        Property ScrollColumn As Integer
        Property Zoom As Object
        Property DisplayGridlines As Boolean
        Property DisplayHeadings As Boolean
        Property DisplayRightToLeft As Boolean
        Property FreezePanes As Boolean
        Property Split As Boolean
        Property SplitRow As Integer
        Property SplitColumn As Integer
        Property WindowState As XlWindowState
        Property View As XlWindowView
        Property Top As Double
        Property Left As Double
        Property Width As Double
        Property Height As Double
        ReadOnly Property UsableWidth As Double
        ReadOnly Property UsableHeight As Double
        Function Activate() As Object
        Function Close(Optional SaveChanges As Object = Nothing, Optional Filename As Object = Nothing, Optional RouteWorkbook As Object = Nothing) As Boolean
        Function RangeFromPoint(x As Integer, y As Integer) As Object
        Function SmallScroll(Optional Down As Object = Nothing, Optional Up As Object = Nothing, Optional ToRight As Object = Nothing, Optional ToLeft As Object = Nothing) As Object
        Function PointsToScreenPixelsX(Points As Integer) As Integer
        Function PointsToScreenPixelsY(Points As Integer) As Integer
    End Interface

    <ComImport, Guid("416b04d2-5c05-546f-8627-db90b4c49528"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Windows
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As Window
    End Interface

    <ComImport, Guid("bc3c882b-e84c-5dc4-9e82-a106e2c8a1fd"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Pane
        Property ScrollRow As Integer
        Property ScrollColumn As Integer
        ReadOnly Property VisibleRange As Range
        Function PointsToScreenPixelsX(Points As Integer) As Integer
        Function PointsToScreenPixelsY(Points As Integer) As Integer
    End Interface

    <ComImport, Guid("d07b2eab-2476-5438-bd6e-1d8e0f131c7b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Panes
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Integer) As Pane
    End Interface

    <ComImport, Guid("211c8a52-d436-5ae1-bd3d-bd94a2b41b18"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Font
        Property Name As Object
        Property Size As Object
        Property Bold As Object
        Property Italic As Object
        Property Underline As Object
        Property Strikethrough As Object
        Property Superscript As Object
        Property Subscript As Object
        Property Color As Object
        Property ColorIndex As Object
        Property ThemeColor As Object
        Property TintAndShade As Object
    End Interface

    <ComImport, Guid("9c63cc7c-1524-5097-9cb8-87612c85a467"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Interior
        Property Pattern As Object
        Property Color As Object
        Property ColorIndex As Object
        Property ThemeColor As Object
        Property TintAndShade As Object
        Property PatternColor As Object
        Property PatternColorIndex As Object
        Property PatternThemeColor As Object
        Property PatternTintAndShade As Object
    End Interface

    <ComImport, Guid("b6f3dbaf-417b-59ea-a38b-a2b8db35e71f"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Borders
        Inherits IEnumerable
        Default ReadOnly Property _Default(Index As XlBordersIndex) As Border
        Property LineStyle As Object
    End Interface

    <ComImport, Guid("ef23ee41-0fae-5ff8-a300-3fb48c1a75c5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Border
        Property LineStyle As Object
        Property Color As Object
        Property ColorIndex As Object
        Property Weight As Object
    End Interface

    <ComImport, Guid("2b1a8419-d69c-5d41-b93e-cb20e2097c7e"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Style
        ReadOnly Property Name As String
        Property IncludeNumber As Boolean
        Property IncludeFont As Boolean
        Property IncludeAlignment As Boolean
        Property IncludeBorder As Boolean
        Property IncludePatterns As Boolean
        Property IncludeProtection As Boolean
        ReadOnly Property Interior As Interior
        ReadOnly Property Font As Font
        ReadOnly Property Borders As Borders
        Property NumberFormat As String
        Property NumberFormatLocal As String
        Property HorizontalAlignment As XlHAlign
        Property VerticalAlignment As XlVAlign
        Property WrapText As Boolean
        Property Orientation As XlOrientation
        Property IndentLevel As Integer
        Property ShrinkToFit As Boolean
        Property AddIndent As Boolean
        Property Locked As Boolean
        Property FormulaHidden As Boolean
    End Interface

    <ComImport, Guid("41a9b583-0ce9-5a99-ae74-ba87a52941b7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Styles
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As Style
        Function Add(Name As String, Optional BasedOn As Object = Nothing) As Style
    End Interface

    <ComImport, Guid("89ce3eaa-c638-571c-b46a-86fec6d9cb1b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface FormatConditions
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As Object
        Function Item(Index As Object) As Object
        Function Add([Type] As XlFormatConditionType, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing, Optional [String] As Object = Nothing, Optional TextOperator As Object = Nothing, Optional DateOperator As Object = Nothing, Optional ScopeType As Object = Nothing) As Object
        Sub Delete()
    End Interface

    <ComImport, Guid("f2fae643-c31d-5dd8-a793-8c1d710afb63"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface FormatCondition
        ReadOnly Property [Type] As Integer
        ReadOnly Property [Operator] As Integer
        ReadOnly Property Formula1 As String
        ReadOnly Property Formula2 As String
        ReadOnly Property AppliesTo As Range
        ReadOnly Property Font As Font
        ReadOnly Property Interior As Interior
        ReadOnly Property Borders As Borders
        Property Priority As Integer
        Property StopIfTrue As Boolean
        Sub ModifyAppliesToRange(Range As Range)
        Sub SetFirstPriority()
        Sub SetLastPriority()
        Sub Delete()
    End Interface

    <ComImport, Guid("a01108ac-051b-5cbc-99f2-c5c740bcfcf7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Protection
        ReadOnly Property AllowFormattingCells As Boolean
        ReadOnly Property AllowFormattingColumns As Boolean
        ReadOnly Property AllowFormattingRows As Boolean
        ReadOnly Property AllowInsertingColumns As Boolean
        ReadOnly Property AllowInsertingRows As Boolean
        ReadOnly Property AllowInsertingHyperlinks As Boolean
        ReadOnly Property AllowDeletingColumns As Boolean
        ReadOnly Property AllowDeletingRows As Boolean
        ReadOnly Property AllowSorting As Boolean
        ReadOnly Property AllowFiltering As Boolean
        ReadOnly Property AllowUsingPivotTables As Boolean
    End Interface

    <ComImport, Guid("6b8fc9b8-dd43-54fb-86e1-8b3ee8efd043"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ListObjects
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Object) As ListObject
    End Interface

    <ComImport, Guid("b6801a62-7ab1-5b1a-8646-adfff052bdf0"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ListObject
        Property Name As String
        ReadOnly Property Range As Range
        ReadOnly Property HeaderRowRange As Range
        ReadOnly Property DataBodyRange As Range
        ReadOnly Property TotalsRowRange As Range
        ReadOnly Property AutoFilter As AutoFilter
        ReadOnly Property ListColumns As ListColumns
    End Interface

    ''' <summary>
    ''' This stub gives ListColumns only Count and enumeration. The real collection also has an item
    ''' indexer and Add. Comments, Hyperlinks, Shapes, ChartObjects, Connections and
    ''' ProtectedViewWindows are cut down in the same way: each keeps Count but loses the item
    ''' lookup the real collection offers.
    ''' </summary>
    <ComImport, Guid("8be17690-8f9d-565d-86e5-242a56e463d2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ListColumns
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("f6ad9113-5590-5735-859f-ba047d6f1512"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ListColumn
        ReadOnly Property Name As String
        ReadOnly Property Range As Range
    End Interface

    <ComImport, Guid("c8b383a1-1015-55f2-a870-6455b4af9de1"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface AutoFilter
        ReadOnly Property Range As Range
        ReadOnly Property FilterMode As Boolean
    End Interface

    <ComImport, Guid("1d28e4b7-50d8-5998-9fe0-c79c9fd8d4b3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface PageSetup
        Property LeftHeader As String
        Property CenterHeader As String
        Property RightHeader As String
        Property LeftFooter As String
        Property CenterFooter As String
        Property RightFooter As String
    End Interface

    <ComImport, Guid("1b727072-e5c2-52df-98c3-9b537b084ffc"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Comments
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("0187e9d1-1ce7-5b37-bde0-94bfb0164d62"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Comment
        ReadOnly Property Parent As Object
        ReadOnly Property Shape As Shape
        Property Visible As Boolean
    End Interface

    <ComImport, Guid("da340410-c560-5742-aeae-a076c2c01031"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Hyperlinks
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("13f17840-a2dc-5689-9eb6-714e86b7eae8"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Hyperlink
        Property SubAddress As String
    End Interface

    <ComImport, Guid("bab3b995-fb42-5c09-8fe8-f6781a46ecbc"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Shapes
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("5339fdbb-bee3-5b2b-b8af-3703063df049"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Shape
        Property Top As Single
        Property Left As Single
        Property Width As Single
        Property Height As Single
        Property Placement As XlPlacement
    End Interface

    <ComImport, Guid("0966bf87-924b-5c2f-9911-6ea0f29860da"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface _Chart
        ReadOnly Property Parent As Object
        Property Name As String
        Property Visible As XlSheetVisibility
        Function SeriesCollection(Optional Index As Object = Nothing) As Object
    End Interface

    <ComImport, Guid("46234035-85d1-534b-becc-6f5c4c2976ec"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Chart
        Inherits _Chart
    End Interface

    <ComImport, Guid("881dc14b-00bc-5434-97aa-21ad9985c0c4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ChartObjects
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("51f6e6b6-5f87-5032-9c3b-03679564716e"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ChartObject
        Property Name As String
        ReadOnly Property Chart As Chart
    End Interface

    <ComImport, Guid("e98fe940-69c1-5662-866e-f215c927fb7b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface SeriesCollection
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Item(Index As Object) As Series
    End Interface

    <ComImport, Guid("e11a7fab-740e-55a4-9d51-440c1a654cc2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Series
        Property Name As String
        Property Formula As String
        Property Values As Object
        Property XValues As Object
    End Interface

    <ComImport, Guid("bd317f61-2b51-5aa2-9113-e70a1f639a7c"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface WorksheetFunction
        Function CountA(Arg1 As Object, Optional Arg2 As Object = Nothing, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Double
        Function Text(Arg1 As Object, Arg2 As String) As String
    End Interface

    <ComImport, Guid("db29ec33-45c4-5bf5-8b65-0d53e634d5be"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Validation
        ReadOnly Property [Type] As Integer
        ReadOnly Property AlertStyle As Integer
        ReadOnly Property [Operator] As Integer
        ReadOnly Property Formula1 As String
        ReadOnly Property Formula2 As String
        Sub Delete()
        Sub Modify(Optional [Type] As Object = Nothing, Optional AlertStyle As Object = Nothing, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing)
    End Interface

    <ComImport, Guid("0bec66f0-8a85-56b2-9b5c-e76c5b67d9ae"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface PivotCaches
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Item(Index As Object) As PivotCache
    End Interface

    <ComImport, Guid("0fd64681-adc5-5e80-9a27-fcdc4d8a01e2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface PivotCache
        ReadOnly Property Index As Integer
    End Interface

    <ComImport, Guid("f53229ea-180d-5947-bf56-3abc720a8a26"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ProtectedViewWindows
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("9d8b6828-378a-538b-9ead-2cb5a9ed9d0d"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface ProtectedViewWindow
        ReadOnly Property SourceName As String
    End Interface

    <ComImport, Guid("eef5b0f8-5ab5-57b5-a0b5-23643e30f681"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Outline
        Function ShowLevels(Optional RowLevels As Object = Nothing, Optional ColumnLevels As Object = Nothing) As Object
    End Interface

    <ComImport, Guid("872f08d2-9c9a-51f8-b59c-74a4ce2dbf6c"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Characters
        ReadOnly Property Font As Font
    End Interface

    <ComImport, Guid("dcdb619c-71c6-53ee-b618-78a5c561ab43"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Dialogs
        Inherits IEnumerable
        Default ReadOnly Property _Default(Index As XlBuiltInDialog) As Dialog
    End Interface

    <ComImport, Guid("fcf90095-4fd8-58b5-a11c-ae3b80721f78"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Dialog
        Function Show(Optional Arg1 As Object = Nothing, Optional Arg2 As Object = Nothing, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Boolean
    End Interface

    <ComImport, Guid("d483e0dd-e5a1-58d6-93f0-a2fe371df36e"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface Connections
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("8595ed29-dce1-5d85-9fe2-e5837f2b8244"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)>
    Public Interface WorkbookConnection
        ReadOnly Property Name As String
    End Interface

    ''' <summary>
    ''' This enum, like several below (XlLink, XlDVType, XlBuiltInDialog, XlPasteType,
    ''' XlPasteSpecialOperation, XlRangeValueDataType), declares fewer members than Excel's real
    ''' enum. A value missing here has no name and must be cast from its integer.
    ''' </summary>
    Public Enum Constants
        xlBottom = -4107
        xlLeft = -4131
        xlRight = -4152
        xlTop = -4160
    End Enum
    Public Enum XlReferenceStyle
        xlA1 = 1
        xlR1C1 = -4150
    End Enum
    Public Enum XlSheetVisibility
        xlSheetVisible = -1
        xlSheetHidden = 0
        xlSheetVeryHidden = 2
    End Enum
    Public Enum XlBordersIndex
        xlDiagonalDown = 5
        xlDiagonalUp = 6
        xlEdgeLeft = 7
        xlEdgeTop = 8
        xlEdgeBottom = 9
        xlEdgeRight = 10
        xlInsideVertical = 11
        xlInsideHorizontal = 12
    End Enum
    Public Enum XlPattern
        xlPatternAutomatic = -4105
        xlPatternCrissCross = 16
        xlPatternDown = -4121
        xlPatternGray16 = 17
        xlPatternGray25 = -4124
        xlPatternGray50 = -4125
        xlPatternGray75 = -4126
        xlPatternGray8 = 18
        xlPatternGrid = 15
        xlPatternHorizontal = -4128
        xlPatternLightDown = 13
        xlPatternLightHorizontal = 11
        xlPatternLightUp = 14
        xlPatternLightVertical = 12
        xlPatternNone = -4142
        xlPatternSolid = 1
        xlPatternUp = -4162
        xlPatternVertical = -4166
        xlPatternLinearGradient = 4000
        xlPatternRectangularGradient = 4001
    End Enum
    Public Enum XlColorIndex
        xlColorIndexAutomatic = -4105
        xlColorIndexNone = -4142
    End Enum
    Public Enum XlCalculation
        xlCalculationAutomatic = -4105
        xlCalculationManual = -4135
        xlCalculationSemiautomatic = 2
    End Enum
    Public Enum XlCalculationState
        xlDone = 0
        xlCalculating = 1
        xlPending = 2
    End Enum
    Public Enum XlCellType
        xlCellTypeConstants = 2
        xlCellTypeVisible = 12
        xlCellTypeFormulas = -4123
        xlCellTypeAllFormatConditions = -4172
        xlCellTypeAllValidation = -4174
    End Enum
    Public Enum XlSpecialCellsValue
        xlNumbers = 1
        xlTextValues = 2
        xlLogical = 4
        xlErrors = 16
    End Enum
    Public Enum XlLineStyle
        xlContinuous = 1
        xlDashDot = 4
        xlDashDotDot = 5
        xlSlantDashDot = 13
        xlDash = -4115
        xlDot = -4118
        xlDouble = -4119
        xlLineStyleNone = -4142
    End Enum
    Public Enum XlBorderWeight
        xlHairline = 1
        xlThin = 2
        xlThick = 4
        xlMedium = -4138
    End Enum
    Public Enum XlFormatConditionOperator
        xlBetween = 1
        xlNotBetween = 2
        xlEqual = 3
        xlNotEqual = 4
        xlGreater = 5
        xlLess = 6
        xlGreaterEqual = 7
        xlLessEqual = 8
    End Enum
    Public Enum XlFormatConditionType
        xlCellValue = 1
        xlExpression = 2
    End Enum
    Public Enum XlHAlign
        xlHAlignGeneral = 1
        xlHAlignFill = 5
        xlHAlignCenterAcrossSelection = 7
        xlHAlignCenter = -4108
        xlHAlignDistributed = -4117
        xlHAlignJustify = -4130
        xlHAlignLeft = -4131
        xlHAlignRight = -4152
    End Enum
    Public Enum XlVAlign
        xlVAlignBottom = -4107
        xlVAlignCenter = -4108
        xlVAlignDistributed = -4117
        xlVAlignJustify = -4130
        xlVAlignTop = -4160
    End Enum
    Public Enum XlOrientation
        xlHorizontal = -4128
        xlVertical = -4166
        xlDownward = -4170
        xlUpward = -4171
    End Enum
    Public Enum XlUnderlineStyle
        xlUnderlineStyleSingle = 2
        xlUnderlineStyleSingleAccounting = 4
        xlUnderlineStyleDoubleAccounting = 5
        xlUnderlineStyleDouble = -4119
        xlUnderlineStyleNone = -4142
    End Enum
    Public Enum XlRangeValueDataType
        xlRangeValueDefault = 10
        xlRangeValueXMLSpreadsheet = 11
    End Enum
    Public Enum XlWindowState
        xlMaximized = -4137
        xlMinimized = -4140
        xlNormal = -4143
    End Enum
    Public Enum XlWindowView
        xlNormalView = 1
        xlPageBreakPreview = 2
        xlPageLayoutView = 3
    End Enum
    Public Enum XlLink
        xlExcelLinks = 1
        xlOLELinks = 2
    End Enum
    Public Enum XlLinkType
        xlLinkTypeExcelLinks = 1
        xlLinkTypeOLELinks = 2
    End Enum
    Public Enum XlCutCopyMode
        xlCopy = 1
        xlCut = 2
    End Enum
    Public Enum XlDeleteShiftDirection
        xlShiftUp = -4162
        xlShiftToLeft = -4159
    End Enum
    Public Enum XlInsertShiftDirection
        xlShiftDown = -4121
        xlShiftToRight = -4161
    End Enum
    Public Enum XlInsertFormatOrigin
        xlFormatFromLeftOrAbove = 0
        xlFormatFromRightOrBelow = 1
    End Enum
    Public Enum XlSheetType
        xlExcel4MacroSheet = 3
        xlExcel4IntlMacroSheet = 4
        xlWorksheet = -4167
        xlChart = -4109
    End Enum
    Public Enum XlDVType
        xlValidateList = 3
    End Enum
    Public Enum XlPlacement
        xlMoveAndSize = 1
        xlMove = 2
        xlFreeFloating = 3
    End Enum
    Public Enum XlBuiltInDialog
        xlDialogOpenLinks = 2
    End Enum
    Public Enum XlThemeColor
        xlThemeColorDark1 = 1
        xlThemeColorLight1 = 2
        xlThemeColorDark2 = 3
        xlThemeColorLight2 = 4
        xlThemeColorAccent1 = 5
        xlThemeColorAccent2 = 6
        xlThemeColorAccent3 = 7
        xlThemeColorAccent4 = 8
        xlThemeColorAccent5 = 9
        xlThemeColorAccent6 = 10
    End Enum
    Public Enum XlApplicationInternational
        xlDecimalSeparator = 3
        xlThousandsSeparator = 4
        xlListSeparator = 5
    End Enum
    Public Enum XlPasteType
        xlPasteAll = -4104
        xlPasteComments = -4144
    End Enum
    Public Enum XlPasteSpecialOperation
        xlPasteSpecialOperationNone = -4142
    End Enum
    Public Enum XlEnableSelection
        xlNoRestrictions = 0
        xlUnlockedCells = 1
        xlNoSelection = -4142
    End Enum

End Namespace
