/*
 * Exception for failed shader compilation that keeps the entry point and compiler message, plus
 * the shader file path when one is given, and folds them all into its message.
 */
using System;
using Halfling.IO;

namespace Halfling.Graphics.D3D11;

internal class ShaderCompileException : Exception
{
    public AbsolutePath Filepath { get; }

    public string EntryPoint { get; }
    public string ErrorMessage { get; }

    public ShaderCompileException(AbsolutePath filepath, string entryPoint, string errorMessage) :
        base($"Error compiling shader.\nFilepath: {filepath}\nEntry Point: {entryPoint}\nError Message: {errorMessage}")
    {
        Filepath = filepath;
        EntryPoint = entryPoint;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// For shaders without a file; Filepath is left at its default.
    /// </summary>
    public ShaderCompileException(string entryPoint, string errorMessage) :
        base($"Error compiling shader.\nEntry Point: {entryPoint}\nError Message: {errorMessage}")
    {
        EntryPoint = entryPoint;
        ErrorMessage = errorMessage;
    }
}
