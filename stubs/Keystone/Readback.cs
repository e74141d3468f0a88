// Stand-in for the settings kit (a plain stand-in): reading a render texture's pixels back.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public class Readback
    {
        private readonly int width, height;
        private readonly bool flip;

        // Answers not yet taken, oldest first: the tag each was asked with and its pixels.
        private readonly Queue<KeyValuePair<object, byte[]>> answers = new Queue<KeyValuePair<object, byte[]>>();

        // Reads regions of up to width x height pixels; with flip, the rows come back top row first.
        public Readback(int width, int height, bool flip)
        {
            this.width = width;
            this.height = height;
            this.flip = flip;
        }

        // Whether an answer comes some frames after its Ask; here each is ready at once.
        public bool Later
        {
            get { return false; }
        }

        // The pixels of the last answer taken, row by row, bottom row first unless flipped.
        public byte[] Bytes { get; private set; }

        // Copies the region's pixels as the texture holds them now, to be taken with its tag.
        public void Ask(RenderTexture source, int x, int y, int width, int height, object tag)
        {
            if (width > this.width || height > this.height)
                throw new ArgumentException("the region " + width + "x" + height + " is larger than the reader's "
                    + this.width + "x" + this.height);
            byte[] pixels = source.Pixels;
            int size = pixels.Length / (source.width * source.height);
            int rowFrom = source.width * size, rowTo = width * size;
            byte[] copy = new byte[rowTo * height];
            for (int j = 0; j < height; j++)
            {
                int to = flip ? height - 1 - j : j;
                Array.Copy(pixels, (y + j) * rowFrom + x * size, copy, to * rowTo, rowTo);
            }
            answers.Enqueue(new KeyValuePair<object, byte[]>(tag, copy));
        }

        // Takes the oldest answer not yet taken: its tag, and its pixels into Bytes. False when none.
        public bool Take(out object tag)
        {
            if (answers.Count == 0)
            {
                tag = null;
                return false;
            }
            KeyValuePair<object, byte[]> answer = answers.Dequeue();
            tag = answer.Key;
            Bytes = answer.Value;
            return true;
        }

        // Lets go of the answers and their pixels.
        public void Free()
        {
            answers.Clear();
            Bytes = null;
        }
    }
}
