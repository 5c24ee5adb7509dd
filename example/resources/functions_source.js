// Served by ClientScriptHandlerBase after the lines that set cache, imagePath and imageExtension.

// Builds the URL of a text image the way bATRImage does.
function bATRImageUrl(theme, style, text, maxWidth, fontColor, backgroundColor) {
    var folder = imagePath.charAt(imagePath.length - 1) == '/' ? imagePath : imagePath + '/';
    return folder + [theme, style, btoa(encodeURIComponent(text)), maxWidth || 0,
        (fontColor || '0').replace(/#/g, ''), (backgroundColor || '0').replace(/#/g, '')].join(',') +
        imageExtension + (cache ? '' : '?t=' + new Date().getTime());
}

// Replaces an element's text by the image of that text.
function bATRReplace(element, theme, style, maxWidth, fontColor, backgroundColor) {
    var text = element.textContent;
    var image = document.createElement('img');
    image.src = bATRImageUrl(theme, style, text, maxWidth, fontColor, backgroundColor);
    image.alt = text;
    image.title = text;
    element.textContent = '';
    element.appendChild(image);
}
