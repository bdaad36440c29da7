/*
 * Holds the formatting settings for merging one value: field width, fill character, alignment, the
 * text used when unanswered, font name and a set of format strings. The constructor sets every
 * setting, and each one is exposed only through a read-only property.
 */
using System.Windows;
using System;

namespace EvmeDex.Server.Engine {
	public class MergeFormat {
		 private int _fieldWidth;
		 private char _fillChar;
		 private MergeAlignment _alignment;
		 private string _unansText;
		 private string _fontName;
		 private String [] _format;

		 public MergeFormat(int fieldWidth, char fillChar, MergeAlignment alignment,
						 string unansText, String fontName, String [] format) {
			 _fieldWidth = fieldWidth;
			 _fillChar = fillChar;
			 _alignment = alignment;
			 _unansText = unansText;
			 _fontName = fontName;
			 // The array reference is stored as passed, and Format hands it out unchanged, so any
			 // later edits to its elements by either side show up here.
			 _format = format;
			 }

		 public int FieldWidth {
			 get {
				 return _fieldWidth;
				 }
			 }

		 public char FillChar {
			 get {
				 return _fillChar;
				 }
			 }

		 public MergeAlignment Alignment {
			 get {
				 return _alignment;
				 }
			 }

		 public String UnansText {
			 get {
				 return _unansText;
				 }
			 }

		 public String FontName {
			 get {
				 return _fontName;
				 }
			 }

		 public String [] Format {
			 get {
				 return _format;
				 }
			 }
	}
}
