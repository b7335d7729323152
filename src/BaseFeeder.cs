/*
 * Abstract base for feeders that turns a FeedRequest's Arguments and FilterArguments into typed
 * objects by converting each to a string and deserializing it as case-insensitive JSON. The four
 * constructors repeat the same parsing and differ only in which of storage, cache and mapper they
 * keep; anything not passed stays at its default.
 */
using AutoMapper;
using BraviNor.Base.Models;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Json;

namespace BraviNor.Base
{
    public abstract class BaseFeeder<TArguments, TFilterArguments, TBaseStorage>
    {
        protected readonly TArguments Arguments;
        protected readonly TFilterArguments FilterArguments;
        protected readonly TBaseStorage Storage;
        protected readonly IMemoryCache Cache;
        protected readonly IMapper Mapper;
        /// <summary>
        /// A field initializer runs before any constructor body, so these options are ready when
        /// the constructors deserialize.
        /// </summary>
        private readonly JsonSerializerOptions DefaultJsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The request itself must be non-null, since its Arguments are read without a null check.
        /// </summary>
        public BaseFeeder(FeedRequest request, TBaseStorage storage, IMemoryCache cache, IMapper mapper)
        {
            // The object's ToString must produce JSON text for deserialization to work; a null
            // Arguments yields null through ?. and parsing is skipped.
            var arguments = request.Arguments?.ToString();
            var filterArguments = request.FilterArguments?.ToString();
            // Null or empty text leaves Arguments at its default (null for reference types)
            // instead of failing, while malformed JSON throws out of the constructor.
            if (!string.IsNullOrEmpty(arguments))
            {
                this.Arguments = JsonSerializer.Deserialize<TArguments>(arguments, DefaultJsonSerializerOptions);
            }
            // FilterArguments is checked on its own, so a request may carry either, both or
            // neither.
            if (!string.IsNullOrEmpty(filterArguments))
            {
                this.FilterArguments = JsonSerializer.Deserialize<TFilterArguments>(filterArguments, DefaultJsonSerializerOptions);
            }
            this.Storage = storage;
            this.Cache = cache;
            this.Mapper = mapper;
        }

        /// <summary>
        /// Mapper stays null with this constructor.
        /// </summary>
        public BaseFeeder(FeedRequest request, TBaseStorage storage, IMemoryCache cache)
        {
            var arguments = request.Arguments?.ToString();
            var filterArguments = request.FilterArguments?.ToString();
            if (!string.IsNullOrEmpty(arguments))
            {
                this.Arguments = JsonSerializer.Deserialize<TArguments>(arguments, DefaultJsonSerializerOptions);
            }
            if (!string.IsNullOrEmpty(filterArguments))
            {
                this.FilterArguments = JsonSerializer.Deserialize<TFilterArguments>(filterArguments, DefaultJsonSerializerOptions);
            }
            this.Storage = storage;
            this.Cache = cache;
        }

        /// <summary>
        /// Cache and Mapper stay null here.
        /// </summary>
        public BaseFeeder(FeedRequest request, TBaseStorage storage)
        {
            var arguments = request.Arguments?.ToString();
            var filterArguments = request.FilterArguments?.ToString();
            if (!string.IsNullOrEmpty(arguments))
            {
                this.Arguments = JsonSerializer.Deserialize<TArguments>(arguments, DefaultJsonSerializerOptions);
            }
            if (!string.IsNullOrEmpty(filterArguments))
            {
                this.FilterArguments = JsonSerializer.Deserialize<TFilterArguments>(filterArguments, DefaultJsonSerializerOptions);
            }
            this.Storage = storage;
        }

        /// <summary>
        /// Only parses the arguments; Storage, Cache and Mapper all remain at their defaults.
        /// </summary>
        public BaseFeeder(FeedRequest request)
        {
            var arguments = request.Arguments?.ToString();
            var filterArguments = request.FilterArguments?.ToString();
            if (!string.IsNullOrEmpty(arguments))
            {
                this.Arguments = JsonSerializer.Deserialize<TArguments>(arguments, DefaultJsonSerializerOptions);
            }
            if (!string.IsNullOrEmpty(filterArguments))
            {
                this.FilterArguments = JsonSerializer.Deserialize<TFilterArguments>(filterArguments, DefaultJsonSerializerOptions);
            }
        }
    }
}
