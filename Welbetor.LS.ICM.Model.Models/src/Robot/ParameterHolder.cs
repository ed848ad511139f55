/*
 * Keeps one typed value per robot setting together with its Parameter descriptor.
 * GenericParameter<T> pairs a Parameter with a T value, and ParameterHolder creates one for each
 * setting. AllParameters builds a fresh array from their Item fields only, so the values
 * themselves are not part of the set.
 */
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public class GenericParameter<T>
    {
        /// <summary>
        /// Item starts null until it is assigned, and AllParameters copies it as it is, nulls
        /// included.
        /// </summary>
        public Parameter Item;
        public T Value;
    }

    public class ParameterHolder
    {
        /// <summary>
        /// Each wrapper is created with the holder, so Value starts at the type's default (null,
        /// false or 0) until set.
        /// </summary>
        public GenericParameter<string> outputpath = new GenericParameter<string>();
        public GenericParameter<string> plateid = new GenericParameter<string>();
        public GenericParameter<bool>   plateid_addpath  = new GenericParameter<bool>();
        public GenericParameter<string> foldersuffix = new GenericParameter<string>();
        public GenericParameter<string> file_move_action = new GenericParameter<string>();
        public GenericParameter<string> folder_destination = new GenericParameter<string>();
        public GenericParameter<bool>   synchronization_waiting  = new GenericParameter<bool>();
        public GenericParameter<string> protocolname = new GenericParameter<string>();
        public GenericParameter<int>    fieldnumber = new GenericParameter<int>();
        public GenericParameter<int>    wellnumber = new GenericParameter<int>();
        public GenericParameter<int>    channelnumber = new GenericParameter<int>();
        public GenericParameter<string> StartProgram_fileName = new GenericParameter<string>();
        public GenericParameter<string> StartProgram_argments = new GenericParameter<string>();
        public GenericParameter<bool>   StartProgram_createNoWindow = new GenericParameter<bool>();
        public GenericParameter<bool>   StartProgram_waitForExit = new GenericParameter<bool>();

        /// <summary>
        /// A new ParameterSet and array are built on every read, so changes made to the returned
        /// set do not reach the holder.
        /// </summary>
        public ParameterSet AllParameters {
            get {
                ParameterSet allparams = new ParameterSet();
                // The fifteen entries follow field declaration order. A new setting must be added
                // here too, or it is left out of the set.
                allparams.Parameter = new Parameter[]{
                    outputpath.Item,
                    plateid.Item,
                    plateid_addpath.Item,
                    foldersuffix.Item,
                    file_move_action.Item,
                    folder_destination.Item,
                    synchronization_waiting.Item,
                    protocolname.Item,
                    fieldnumber.Item,
                    wellnumber.Item,
                    channelnumber.Item,
                    StartProgram_fileName.Item,
                    StartProgram_argments.Item,
                    StartProgram_createNoWindow.Item,
                    StartProgram_waitForExit.Item,
                };
                return allparams;
            }
        }
    }
}
