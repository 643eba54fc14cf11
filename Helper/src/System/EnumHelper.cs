using System;
using System.Collections.Generic;

namespace System
{
    /// <summary>
    /// Stringlerde kullanacağımzı Datatype'lar.
    /// Örneğin dataType=System.Object gibi.
    /// Örneğin kullanımı: List{dataTypes.Object, dataTypes.Long, dataTypes.Int, dataTypes.Short, dataTypes.Decimal, ...}
    /// </summary>
    public struct DataTypes
    {
        /// <summary>
        /// Full CLR type names, matching Type.FullName, for example typeof(long).FullName is
        /// "System.Int64".
        /// </summary>
        public const String Long = "System.Int64";
        public const String Int = "System.Int32";
        public const String Short = "System.Int16";
        public const String Decimal = "System.Decimal";
        public const String Double = "System.Double";
        public const String Byte = "System.Byte";
        public const String Boolean = "System.Boolean";
        public const String DateTime = "System.DateTime";
        public const String String = "System.String";
    }
    /// <summary>
    /// Stringlerde kullanacağımız kültür kodları.
    /// </summary>
    public struct Cultures
    {
        public const String Tur = "tr-TR";
        public const String EngUsa = "en-US";
        /// <summary>
        /// Culture names passed as strings; British English is "en-GB".
        /// </summary>
        public const String EngEng = "en-GB";
    }
    /// <summary>
    /// Stringlerde kullanacağımz tarih formatları.
    /// Örneğin kullanımı: List{dataTypes.DateTime, ...}
    /// </summary>
    public struct DateTimeFormats
    {
        /// <summary>
        /// Format strings for DateTime.ToString; 2016-06-18 prints as "2016-06-18" and
        /// "18.06.2016".
        /// </summary>
        public const String Universal = "yyyy-MM-dd";
        public const String Tr = "dd.MM.yyyy";
    }
    

    /// <summary>
    /// sıralama sembolleri
    /// </summary>
    public enum SortingType { Text = 1, Value = 2 };
    public enum SortingDirection { ASC = 1, DESC = 2 };
    
    public enum EnumPartForSorting { EnumName = 1, EnumValue = 2, EnumDescription = 3 };

    /// <summary>
    /// The values are consecutive from 0, so code that maps these by number depends on the order
    /// staying as it is.
    /// </summary>
    public enum CharacterTypes
    {
        OnlyDigits = 0,
        UpperLetters = 1,
        LowerLetters = 2,
        UpperLowerLetters = 3,
        DigitLowerLetters = 4,
        DigitUpperLetters = 5,
        DigitUpperLowerLetters = 6
    };

    #region StringHelper Class nested enums
    public enum uFontName
    {
        Arial,
        Verdana,
        /// <summary>
        /// Underscores stand in for characters that an enum name cannot hold.
        /// </summary>
        Segoe_UI,
        Times_New_Roman,
        Times_New_Roman_TUR,
        Tahoma,
        Sans_Serif
    }

    ///<summary>
    /// The 'font-size' shorthand property sets the height of the glyphs in the text.
    /// http://www.w3schools.com/Cssref/pr_font-size.asp
    ///</summary>
    public enum uFontSize
    {
        large,
        larger,
        medium,
        small,
        smaller,
        xlarge,
        xsmall,
        xxlarge,
        xxsmall
    }

    public enum uFontStyle
    {
        italic,
        normal
    }

    public enum uFontWeight
    {
        bold,
        bolder,
        lighter,
        normal
    }

    public enum uTextAlign
    {
        center,
        justify,
        left,
        right
    }

    /// <summary>
    /// html css text-decoration enum
    /// </summary>
    public enum uTextDecoration
    {
        none,
        overline,
        underline,
        /// <summary>
        /// Underscore stands where the CSS value has a hyphen.
        /// </summary>
        line_through,
        blink
    }
    #endregion

}
