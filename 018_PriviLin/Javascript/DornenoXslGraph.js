// Called by the report's <body onload>: the report's style hides the chart images
// (.img0 full size, .img1 half size); show the full-size charts.
function BodyOnLoad() {
    var images = document.querySelectorAll('img.img0');
    for (var i = 0; i < images.length; i++) {
        images[i].style.display = 'inline';
    }
}
