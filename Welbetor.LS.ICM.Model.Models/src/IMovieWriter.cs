/*
 * Takes a movie frame by frame from image streams, then closes it; it is also disposable.
 */
using System;
using System.IO;

namespace Welbetor.LS.ICM.Model.Models
{
    public interface IMovieWriter : IDisposable
    {
        void AddMovieFrame(Stream image);

        void Close();
    }
}
