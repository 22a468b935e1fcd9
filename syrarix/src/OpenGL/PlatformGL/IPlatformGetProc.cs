/*
 * GetProc<T> returns a Delegate chosen only by its type argument, with no other input.
 */
using System;

namespace OpenGL.PlatformGL;

interface IPlatformGetProc
{
    Delegate GetProc<T>();
}
